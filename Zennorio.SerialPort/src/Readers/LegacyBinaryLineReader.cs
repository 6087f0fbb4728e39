/*
 * Splits a binary serial stream into lines and returns each one both decoded with the given
 * encoding and as its raw bytes. Any run of CR and LF bytes ends a line, so "\r", "\n", "\r\n" and
 * blank lines all act as separators and empty lines are never returned. Unconsumed bytes stay in a
 * buffer that grows when a line outgrows it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Zennorio.SerialPort.Readers
{
    public class LegacyBinaryLineReader : ISerialPortReader<KeyValuePair<string, byte[]>>
    {
        private readonly Encoding encoding;
        private readonly bool stripHighBit;
        private readonly bool autoClose;
        /// <summary>
        /// buffer[0..bufferSize) holds bytes read but not yet returned.
        /// </summary>
        private byte[] buffer = new byte[1024];
        private readonly IBinarySerialPortReader reader;
        private int bufferSize;

        public LegacyBinaryLineReader(IBinarySerialPortReader reader, Encoding encoding, bool stripHighBit = false, bool autoClose = true)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.encoding = encoding ?? throw new ArgumentNullException(nameof(encoding));
            this.stripHighBit = stripHighBit;
            this.autoClose = autoClose;
        }

        public void Close()
        {
            reader.Close();
        }

        public bool IsOpen => reader.IsOpen;

        public bool Read(out KeyValuePair<string, byte[]> data)
        {
            while (true)
            {
                if (TryFindNewLine(out var newLineStartIndex, out var newLineCount))
                {
                    // A newline run at the very start is removed without producing a line, such as
                    // the "\n" left over when "\r" and "\n" arrived in separate reads.
                    if (newLineStartIndex == 0)
                    {
                        // discard
                        RemoveLeadingBytes(newLineCount);
                    }
                    else
                    {
                        // For a buffer "AB\r\n\r\nCD", the run starts at 2 and is 4 long, so "AB"
                        // is returned and 6 bytes removed, leaving "CD".
                        var bytes = RemoveLine(newLineStartIndex, newLineCount);

                        if (stripHighBit)
                        {
                            // Clears bit 7 in place, so 0xC1 becomes 0x41 ('A'); the string and
                            // the returned bytes both carry the stripped values.
                            StripHighBits(bytes);
                        }

                        var line = encoding.GetString(bytes);

                        data = new KeyValuePair<string, byte[]>(line, bytes);
                        return true;
                    }
                }
                else
                {
                    // A buffer full with no newline holds part of a longer line, so it doubles
                    // before reading on; a result of 0 is then only the end of the stream.
                    if (bufferSize == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);

                    var bytesRead = reader.Read(buffer, bufferSize, buffer.Length - bufferSize);

                    bufferSize += bytesRead;

                    if (bytesRead == 0)
                    {
                        break;
                    }
                }
            }

            // With autoClose the reader closes itself at end of stream; any unterminated trailing
            // bytes are dropped.
            if (autoClose)
                Close();

            data = default(KeyValuePair<string, byte[]>);
            return false;
        }

        private static void StripHighBits(byte[] array)
        {
            for (var i = 0; i < array.Length; i++)
            {
                array[i] &= 0b01111111;
            }
        }

        private void RemoveLeadingBytes(int numBytesToRemove)
        {
            // 1() move the lines that are not used  2() count minus for lines that removed 
            Buffer.BlockCopy(buffer, numBytesToRemove, buffer, 0, bufferSize - numBytesToRemove); 
            bufferSize -= numBytesToRemove;
        }

        private bool TryFindNewLine(out int startIndex, out int count)
        {
            startIndex = IndexOfNewLine();
            if (startIndex == -1)
            {
                count = 0;
                return false;
            }

            count = 0;
            // The run is counted only up to bufferSize; a run cut by a read boundary is finished
            // by the leading-run case on the next Read.
            while (startIndex + count < bufferSize && IsNewLine(buffer[startIndex + count]))
            {
                ++count;
            }

            return true;
        }

        private static bool IsNewLine(byte value)
        {
            return value == (byte)'\n' || value == (byte)'\r';
        }

        private int IndexOfNewLine()
        {
            for (var i = 0; i < bufferSize; i++)
            {
                if (IsNewLine(buffer[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        private byte[] RemoveLine(int newLineStartIndex, int newLineCount)
        {
            var lineLength = newLineStartIndex;
            var result = new byte[lineLength];
            Buffer.BlockCopy(buffer, 0, result, 0, lineLength);

            var totalBytesToRemove = newLineStartIndex + newLineCount;

            RemoveLeadingBytes(totalBytesToRemove);

            return result;
        }
    }

}
