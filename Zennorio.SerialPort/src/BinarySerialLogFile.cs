/*
 * Keeps serial data in numbered text recordings inside a directory and reads them back.
 * GetRecordingFilePaths lists the "*.txt" files whose names parse as non-negative integers, in
 * numeric order, and GetUnusedFilePath builds the name after the highest one. Append adds one
 * record per call: an ASCII timestamp, a comma, the raw payload bytes and "\r\n". Parser reads one
 * such file back as timestamp and printable text pairs. Both sides share TimestampFormatString, so
 * records written in any other format make Parser throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Zennorio.SerialPort
{
    public static class BinarySerialLogFile
    {
        /// <summary>
        /// The K specifier writes "Z" for UTC values, a signed hh:mm offset for local ones and
        /// nothing for unspecified ones.
        /// </summary>
        private const string TimestampFormatString = "yyyy-MM-dd'T'HH:mm:ss.fffK";

        private static bool TryParseRecordingFileName(string fileNameWithoutExtension, out int value)
        {
            // Surrounding whitespace and a sign are accepted, so " 7 " and "+7" both read as 7;
            // "-3" parses too but is dropped later as negative.
            return int.TryParse(fileNameWithoutExtension, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        public static string GetUnusedFilePath(string directoryPath)
        {
            var paths = GetRecordingFilePaths(directoryPath);

            if (paths.Length == 0)
            {
                return Path.Combine(directoryPath, "01.txt");
            }


            // The paths come back sorted by number and already parsed once, so the last one holds
            // the highest number.
            TryParseRecordingFileName(Path.GetFileNameWithoutExtension(paths.Last()), out var lastNumber);

            // The number is padded to at least two digits: after "07.txt" comes "08.txt", after
            // "99.txt" comes "100.txt".
            return Path.Combine(directoryPath, (lastNumber + 1).ToString(CultureInfo.InvariantCulture).PadLeft(2, '0') + ".txt");
        }


        /// <summary>
        /// Each call writes a whole record or nothing useful to the caller: any exception, from
        /// creating the directory to writing, is caught and not reported.
        /// </summary>
        public static void Append(string filePath, DateTime timestamp, byte[] payload)
        {
            // ReSharper disable EmptyGeneralCatchClause

            try
            {
                // discard anything empty
                if (payload == null || payload.Length == 0)
                {
                    return;
                }


                var directoryPath = Path.GetDirectoryName(filePath);
                Directory.CreateDirectory(directoryPath);


                // FileMode.Append creates a missing file and writes at its end; FileShare.Read
                // lets others read the file while it is open.
                using (var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                {
                    var timestampString = timestamp.ToString(TimestampFormatString, CultureInfo.InvariantCulture);

                    var dateBytes = Encoding.ASCII.GetBytes(timestampString);
                    stream.Write(dateBytes, 0, dateBytes.Length);

                    stream.WriteByte((byte) ',');

                    // The payload is written unchanged, so commas or a lone '\n' in it are
                    // harmless; only a "\r\n" pair inside it would be read back as a record end.
                    stream.Write(payload, 0, payload.Length);

                    stream.WriteByte((byte) '\r');
                    stream.WriteByte((byte) '\n');
                }
            }

            catch
            {
            }

            // ReSharper restore EmptyGeneralCatchClause
        }

        public static string[] GetRecordingFilePaths(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                return new string[0];
            }

            var files = Directory.GetFiles(directoryPath, "*.txt", SearchOption.TopDirectoryOnly);

            return files.Select(path =>
                {
                    int num;
                    // Names that are not integers, or are negative, get int.MinValue so the Where
                    // below drops them; "notes.txt" and "-1.txt" are skipped, "03.txt" sorts as 3.
                    if (!TryParseRecordingFileName(Path.GetFileNameWithoutExtension(path), out num) || num < 0)
                    {
                        num = int.MinValue;
                    }

                    return new KeyValuePair<int, string>(num, path);
                })
                .Where(kvp => kvp.Key != int.MinValue)
                .OrderBy(kvp => kvp.Key)
                .Select(kvp => kvp.Value).ToArray();
        }

        /// <summary>
        /// Keeps bytes read but not yet returned in buffer[0..count); each returned record is cut
        /// from the front. The caller must Dispose it to release the file.
        /// </summary>
        public class Parser : IDisposable
        {
            public const char NonAsciiBytePlaceholder = '□';
            private const int DefaultBufferLength = 1024;

            private readonly string path;
            private readonly Stream stream;
            private byte[] buffer;
            private int count;

            public Parser(
                [NotNull] string filePath)
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException("File not found: " + filePath + "!");
                }

                this.path = filePath;

                this.stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

                this.buffer = new byte[DefaultBufferLength];
                this.count = 0;
            }

            /// <summary>
            /// Splits one record, trailing "\r\n" included, at its first comma. The text before it
            /// must match TimestampFormatString exactly and is turned into UTC when it has an
            /// offset. The bytes after it become the line, which therefore still ends in "\r\n".
            /// </summary>
            private static bool TryParseLine(byte[] bytes, int byteCount, out DateTime timestamp, out string line)
            {
                var commaIndex = -1;
                for (var i = 0; i < byteCount; i++)
                {
                    if (bytes[i] == (byte) ',')
                    {
                        commaIndex = i;
                        break;
                    }
                }

                if (commaIndex == -1)
                {
                    timestamp = default(DateTime);
                    line = null;
                    return false;
                }

                var timestampString = Encoding.ASCII.GetString(bytes, 0, commaIndex);

                if (!DateTime.TryParseExact(timestampString, TimestampFormatString, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal, out timestamp))
                {
                    timestamp = default(DateTime);
                    line = null;
                    return false;
                }

                // Each payload byte maps to one char; bytes 'A', 0x09, 'B' become "A□B", since a
                // tab lies outside 32 to 126.
                var chars = bytes.Skip(commaIndex + 1).Take(byteCount - commaIndex - 1)
                    .Select(ch => ToChar(ch))
                    .ToArray();

                line = new string(chars);
                return true;
            }

            private static char ToChar(byte ch)
            {
                return IsPrintableUsAscii(ch) ? (char) ch : NonAsciiBytePlaceholder;
            }

            private static bool IsPrintableUsAscii(byte ch)
            {
                return 32 <= ch && ch <= 126 ||
                       ch == (byte) '\r' ||
                       ch == (byte) '\n';
            }

            /// <summary>
            /// Tops the buffer up until it is full or the stream ends, doubling a buffer that is
            /// already full. Returns false only when nothing at all was read.
            /// </summary>
            private bool FillBuffer()
            {
                if (count == buffer.Length)
                    Array.Resize(ref buffer, buffer.Length * 2);
                var required = buffer.Length - count;
                var anyBytesRead = false;
                while (required > 0)
                {
                    var bytesRead = this.stream.Read(this.buffer, this.count, required);
                    if (bytesRead == 0)
                    {
                        // A short read that hits end of stream still returns true but leaves count
                        // below buffer.Length, which ReadToEnd treats as the end.
                        return anyBytesRead;
                    }

                    anyBytesRead = true;
                    this.count += bytesRead;
                    required -= bytesRead;
                }

                return true;
            }

            private int GetLineLength()
            {
                // A record ends with the "\r\n" that Append writes, so a lone '\n' in a payload
                // stays inside its record. Starts at 1, so the '\r' before the '\n' can be checked.
                for (var i = 1; i < this.count; i++)
                {
                    if (this.buffer[i] == '\n' && this.buffer[i - 1] == '\r')
                    {
                        // For a buffer starting "ab\r\n", i is 3 and the length 4, so the record
                        // includes its CR LF.
                        return i + 1;
                    }
                }

                return -1;
            }

            private void RemoveFromBuffer(int lineLength)
            {
                Array.Copy(this.buffer, lineLength, this.buffer, 0, this.count - lineLength);
                this.count -= lineLength;
            }

            public void Dispose()
            {
                this.stream.Dispose();
            }

            /// <summary>
            /// Yields records lazily in file order on the one stream, so enumerating again resumes
            /// where the last pass stopped rather than restarting. A record without a comma or with
            /// a bad timestamp throws FormatException.
            /// </summary>
            public IEnumerable<KeyValuePair<DateTime, string>> ReadToEnd()
            {
                while (true)
                {
                    // A line longer than the buffer fills it without a line end; FillBuffer then
                    // grows the buffer and reads on.
                    var lineLength = GetLineLength();
                    if (lineLength == -1)
                    {
                        if (!FillBuffer())
                        {
                            break;
                        }

                        lineLength = GetLineLength();
                        if (lineLength == -1)
                        {
                            // Still full with no line end: the record is longer than the buffer,
                            // so loop back and let FillBuffer double it.
                            if (count == buffer.Length)
                                continue;

                            // Not full after filling means the stream ended mid-record; those
                            // trailing bytes are never returned.
                            break;
                        }
                    }

                    if (!TryParseLine(buffer, lineLength, out var timestamp, out var line))
                    {
                        throw new FormatException("Failed to parse line!");
                    }

                    yield return new KeyValuePair<DateTime, string>(timestamp, line);

                    // The record leaves the buffer only when the consumer asks for the next one;
                    // its string is already built by then.
                    this.RemoveFromBuffer(lineLength);
                }
            }
        }
    }
}
