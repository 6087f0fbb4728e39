/*
 * Logs each timestamped serial reading into a JSON array while handing the reading's text on to
 * the caller. The constructor opens the array and writes a header object with the format version.
 * Each successful Read appends an object with the timestamp and the payload bytes as hex. A
 * non-timeout failure appends an object with the exception text and is then rethrown. Close ends
 * the array and drops the writer, after which reads end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zennorio.SerialPort.Readers;
using Mechanical;
using Mechanical.Collections;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.FileFormats;

namespace Zennorio.SerialPort.Readers
{
    /// <summary>
    /// Serializes Zennorio3D data into a JSON file.
    /// </summary>
    public class JsonSerializationReader : ISerialPortReader<KeyValuePair<TimeSpan, string>>
    {
        /// <summary>
        /// Property names in the JSON objects; an Exception entry stands in place of timestamp and
        /// hex for a failed read.
        /// </summary>
        internal static class Keys
        {
            internal const string Version = "version";
            internal const string Timestamp = "timestamp";
            internal const string Hex = "hex";
            internal const string Exception = "exception";
        }

        /// <summary>
        /// Written once, in the header object that opens the array.
        /// </summary>
        internal const int FormatVersion = 2;

        private readonly ISerialPortReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>> reader;
        private JsonWriter? jsonWriter;
        private readonly UTF8Encoding utf8 = new UTF8Encoding(false);

        public JsonSerializationReader(ISerialPortReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>> reader, JsonWriter jsonWriter)
        {
            Ensure.That(reader).NotNull();
            Ensure.That(jsonWriter).NotNull();
            this.reader = reader;
            this.jsonWriter = jsonWriter;

            // Opening the array here puts the header before every reading; the array stays open
            // until Close.
            this.jsonWriter.WriteArrayStart();
            this.jsonWriter.WriteObjectStart();
            this.jsonWriter.Write(Keys.Version, FormatVersion);
            this.jsonWriter.WriteObjectEnd();
        }

        public void Close()
        {
            // The inner reader and the writer are closed in separate try blocks, so a failure in
            // one still lets the other close; both failures are then thrown together.
            Exception? e1 = null;
            try
            {
                this.reader.Close();
            }
            catch (Exception e)
            {
                e1 = e.StoreFileLine();
            }
            Exception? e2 = null;
            try
            {
                this.jsonWriter!.WriteArrayEnd();
                this.jsonWriter.Dispose();
            }
            catch (Exception e)
            {
                e2 = e.StoreFileLine();
            }
            finally
            {
                // Clearing the writer even when ending the array failed makes later Read calls
                // return false instead of writing.
                this.jsonWriter = null;
            }

            if (e1.NotNullReference() || e2.NotNullReference())
            {
                throw new AggregateException(new[] { e1, e2 }.Where(e => e.NotNullReference())).StoreFileLine();
            }
        }

        public bool Read(out KeyValuePair<TimeSpan, string> dataOut)
        {
            KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>> data;
            try
            {
                if (!this.reader.Read(out data))
                {
                    dataOut = default;
                    return false;
                }
            }
            catch (TimeoutException)
            {
                // Timeouts pass through without an exception entry in the JSON.
                throw;
            }
            catch (Exception exception)
            {
                exception.StoreFileLine();
                this.jsonWriter!.WriteObjectStart();
                this.jsonWriter.Write(Keys.Exception, SafeString.DebugPrint(exception)!);
                this.jsonWriter.WriteObjectEnd();
                throw;
            }
            // A reading that arrives after Close has dropped the writer is not logged nor
            // returned; one served just before the inner reader closed itself is kept.
            if (this.jsonWriter == null)
            {
                dataOut = default;
                return false;
            }

            this.jsonWriter!.WriteObjectStart();
            // The constant format "c" writes, e.g., 1.5 seconds as 00:00:01.5000000.
            this.jsonWriter.Write(Keys.Timestamp, data.Key.ToString("c"));
            this.jsonWriter.Write(Keys.Hex, this.ConvertToHexString(data.Value.Value));
            this.jsonWriter.WriteObjectEnd();

            // The caller gets the timestamp and the string part; the bytes appear only in the
            // JSON.
            dataOut = new KeyValuePair<TimeSpan, string>(data.Key, data.Value.Key);
            return true;
        }

        private string ConvertToHexString(byte[] bytes)
        {
            if ((bytes == null) || (bytes.Length == 0))
                return string.Empty;

            // BitConverter gives bytes 0x0A, 0xFF as 0A-FF, and removing the dashes leaves 0AFF.
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        #region ISerialPortReader<KeyValuePair<TimeSpan, string>> Members

        public bool IsOpen => reader.IsOpen;

        #endregion
    }
}
