using System;
using System.Text;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.SerialPort.Readers
{
    /// <summary>
    /// Joins text chunks and splits them at a fixed newline sequence; after the source ends,
    /// leftover text is returned as a last line.
    /// </summary>
    public class LineReader : ISerialPortReader<string>
    {
        private readonly ISerialPortReader<string> reader;
        private StringBuilder sb;
        private readonly char[] newline;

        private readonly bool removesLineTerminators;

        public LineReader(ISerialPortReader<string> reader, SerialPortNewLine newline, bool removeNewLine = true)
        {
            Ensure.That(reader).NotNull();

            this.reader = reader;
            this.newline = ToString(newline).ToCharArray();
            removesLineTerminators = removeNewLine;
            sb = new StringBuilder();
        }

        private static string ToString(SerialPortNewLine newline)
        {
            switch
            (newline)
            {
                case SerialPortNewLine.LF:
                    return "\n";
                case SerialPortNewLine.CRLF:
                        return "\r\n";
                case SerialPortNewLine.LFCR:
                    return "\n\r";
                default:
                    throw new NotImplementedException("Unknown newline!").Store("newLine", newline);
            }
        }

        private string RemoveFirstLine()
        {
            if (IsOpen)
            {
                int index;
                // Stops newline.Length-1 characters before the end so a terminator split across
                // chunks is found after the next Append.
                for (index = 0; index < sb.Length - (newline.Length - 1); index++)
                {
                    // Temporarily assume we found a new line:
                    bool foundNewLine = true;
                    for (int i = 0; i < newline.Length; i++)
                    {
                        if (sb[index + i] != newline[i])
                        {
                            // We did not find the string so discard:
                            foundNewLine = false;
                            break;
                        }
                    }

                    if (foundNewLine)
                    {
                        // Without removal the terminator stays in the result; it is removed from
                        // the buffer in both cases.
                        int length = removesLineTerminators ? index : index + newline.Length;
                        string result = sb.ToString(0, length);
                        sb.Remove(0, index + newline.Length);
                        return result;
                    }
                }
            }
            return null;
        }

        public void Close()
        {
            reader.Close();
        }

        /// <summary>
        /// Open is tied to the buffer, not the inner reader, so leftover text can still be returned
        /// after the source has ended.
        /// </summary>
        public bool IsOpen => sb != null;

        public bool Read(out string data)
        {
            while (true)
            {
                // Remove until the first new line from the current line content buffer:
                data = RemoveFirstLine();
                if (data != null)
                {
                    return true;
                }
                // Otherwise try to read more items from inbound:
                if (!reader.Read(out data))
                {
                    break;
                }

                sb.Append(data);
            }

            // If there are no more items to read we have to check
            // if there is still something left in the buffer.
            // If so we just dump the content. No more new lines arrived anyways.
            if (sb != null && sb.Length != 0)
            {
                data = sb.ToString();
                sb.Clear();
                return true;
            }
            // The string builder object is discardable, so we want to clear that here:
            if (sb != null)
            {
                sb = null;
            }
            data = null;
            return false;
        }

        public bool RemovesLineTerminators => removesLineTerminators;
    }
}
