/*
 * Replays timed serial readings from a JSON document made of a top-level array. The array's first
 * object holds a format version, and one object per reading follows it. The constructor consumes
 * and checks the version header, so Read starts at the first reading. Each Read turns one object
 * into a time and text pair, and the reader closes itself at the end of the array. Text arrives as
 * hex-encoded bytes and is decoded as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Mechanical.Conditions;
using Mechanical.FileFormats;
using Mechanical.Core;
using System.Text;

namespace Zennorio.SerialPort.Readers
{
    public class JsonDeserializationReader : ISerialPortReader<KeyValuePair<TimeSpan, string>>
    {
        private JsonReader jsonReader;
        /// <summary>
        /// Built without throwing on invalid bytes, so malformed sequences decode to replacement
        /// characters instead of failing.
        /// </summary>
        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);


        public JsonDeserializationReader(JsonReader jsonReader)
        {
            Ensure.That(jsonReader).NotNull();
            this.jsonReader = jsonReader;
            this.jsonReader.ReadArrayStart();
            this.jsonReader.ReadObjectStart();
            this.jsonReader.ReadName("version", StringComparison.Ordinal);
            int jsonFormatVersion = this.jsonReader.ReadInt32();
            // Any version other than JsonSerializationReader.FormatVersion is refused, with both
            // numbers stored on the FormatException.
            if (jsonFormatVersion != JsonSerializationReader.FormatVersion)
            {
                throw new FormatException("Can not read format!")
                    .Store("jsonFormatVersion", jsonFormatVersion)
                    .Store("currentFormatVersion", JsonSerializationReader.FormatVersion);
            }
            this.jsonReader.ReadObjectEnd();
        }

        public void Close()
        {
            try
            {
                jsonReader?.Dispose();
            }
            finally
            {
                jsonReader = null;
            }
        }

        /// <summary>
        /// Becomes false once Close has run, whether a caller closed the reader or Read reached the
        /// end of the array.
        /// </summary>
        public bool IsOpen => jsonReader != null;

        public bool Read(out KeyValuePair<TimeSpan, string> data)
        {
            if (!IsOpen)
            {
                data = new KeyValuePair<TimeSpan, string>();
                return false;
            }
            jsonReader.AssertCanRead();

            // Verify if we are still in the file
            if (jsonReader.Token == JsonToken.ObjectStart)
            {
                // The three members may appear in any order; each is remembered and checked only
                // after the object ends.
                TimeSpan? timeStamp = null;
                string text = null;
                Exception serialPortException = null;
                // Reading object
                while (true)
                {
                    jsonReader.AssertCanRead();
                    if (jsonReader.Token == JsonToken.ObjectEnd)
                    {
                        break;
                    }
                    jsonReader.AssertToken(JsonToken.MemberName);

                    string name = jsonReader.RawValue;
                    if (string.Equals(name, "timestamp", StringComparison.Ordinal))
                    {
                        string value = jsonReader.ReadString();
                        // The "c" format is the invariant constant form, for example
                        // "00:00:01.5000000" for one and a half seconds.
                        timeStamp = TimeSpan.ParseExact(value, "c", CultureInfo.InvariantCulture, TimeSpanStyles.None);
                    }
                    else if (string.Equals(name, "hex", StringComparison.Ordinal))
                    {
                        string hexString = jsonReader.ReadString();
                        text = ParseHexString(hexString);
                    }
                    else if (string.Equals(name, "exception", StringComparison.Ordinal))
                    {
                        // The recorded message is stored on this IOException, which is thrown only
                        // after the loop reaches the end of the object.
                        serialPortException = new System.IO.IOException("The serial port threw an exception!").Store(
                            "serialPortException",
                            jsonReader.ReadString());
                    }
                    else
                    {
                        throw new FormatException("Unknown name in JSON object!")
                            .Store("name", name)
                            .Store("line", jsonReader.LineNumber)
                            .Store("column", jsonReader.ColumnNumber);
                    }
                }
                if (serialPortException != null)
                {
                    throw serialPortException;
                }

                // An empty hex string yields an empty text rather than null, so only a missing
                // member fails this check.
                if (timeStamp == null || text == null)
                {
                    throw new FormatException("Incomplete JSON array item!")
                        .Store("timestamp", timeStamp)
                        .Store("data", text)
                        .Store("line", jsonReader.LineNumber)
                        .Store("column", jsonReader.ColumnNumber);
                }
                data = new KeyValuePair<TimeSpan, string>(timeStamp.Value, text);
                return true;
            }
            else if (jsonReader.Token == JsonToken.ArrayEnd)
            {
                // The closing bracket of the array ends the stream: the JSON reader is disposed,
                // and later reads return false.
                Close();
                data = new KeyValuePair<TimeSpan, string>();
                return false;
            }
            // Any other token in place of a reading object, such as a bare value, is a format
            // error reported with its position.
            throw new FormatException("Unexpected token found!")
                .Store("token", jsonReader.Token)
                .Store("line", jsonReader.LineNumber)
                .Store("column", jsonReader.ColumnNumber);
        }

        private string ParseHexString(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return string.Empty;
            }

            // Two hex digits make one byte: "4869" gives the bytes 0x48 and 0x69.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }


            // Decoding runs only after all bytes are gathered, so a multi-byte character spread
            // over several hex pairs decodes as one character.
            return utf8.GetString(bytes);
        }
    }
}
