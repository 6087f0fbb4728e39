/*
 * Splits a raw byte stream from an IBinarySerialPortReader into lines and returns each line
 * without its terminator. Read scans the shared buffer for the first CR or LF byte. When there is
 * none, it pulls more bytes through ReadBytes; when there is one, RemoveLine cuts the line out and
 * shifts the remaining bytes down to index 0. A run of consecutive CR and LF bytes counts as one
 * terminator, so empty lines are never returned.
 */
using System;
using Mechanical.Conditions;
using Zennorio.Common.Bluetooth;

namespace Zennorio.SerialPort.Readers
{
    public class BinaryLineReader : ISerialPortReader<byte[]>
    {
        private readonly IBinarySerialPortReader reader;
        /// <summary>
        /// Holds unconsumed bytes in positions 0 to bufferSize-1; a line longer than 1024 bytes
        /// without a terminator fills it, and Read then doubles it before reading on.
        /// </summary>
        private byte[] buffer = new byte[1024];
        /// <summary>
        /// Number of valid bytes at the start of buffer; every helper reads and writes only up to
        /// this count.
        /// </summary>
        private int bufferSize;

        public BinaryLineReader(IBinarySerialPortReader binaryReader)
        {
            reader = binaryReader ?? throw new ArgumentNullException(nameof(binaryReader));
        }

        public void Close()
        {
            try
            {
                reader.Close();
            }
            catch (Exception ex)
            {
                ex.StoreFileLine();
                throw;
            }
        }

        public bool IsOpen => reader.IsOpen;

        public bool Read(out byte[] rawBytes)
        {
            while (true)
            {
                // Example: for the buffer "AB\r\nC", the start is 2 and the count is 2, so "AB" is
                // returned and "C" moves to index 0.
                if (TryFindNewLine(out int newLineStartIndex, out int newLineCount))
                {
                    if (newLineStartIndex != 0)
                    {
                        rawBytes = RemoveLine(newLineStartIndex, newLineCount);
                        return true;
                    }
                    // A terminator at index 0 comes from an empty line or from the tail of a CRLF
                    // split across reads; it is dropped and the loop searches again.
                    RemoveLeadingBytes(newLineCount);
                }
                else
                {
                    // In a full buffer with no terminator, ReadBytes would have no room and return
                    // zero, which looks like end of stream, so the buffer grows first.
                    if (bufferSize == buffer.Length)
                        Array.Resize(ref buffer, buffer.Length * 2);

                    int numBytesRead = ReadBytes();
                    bufferSize += numBytesRead;
                    // Reading zero bytes ends the loop with false, and any bytes without a
                    // terminator stay in the buffer.
                    if (numBytesRead == 0)
                    {
                        break;
                    }
                }
            }
            rawBytes = null;
            return false;
        }

        private int ReadBytes()
        {
            try
            {
                return reader.Read(buffer, bufferSize, buffer.Length - bufferSize);
            }
            catch (Exception ex)
            {
                var bluetoothException = BluetoothException.FindIn(ex);
                if (bluetoothException != null)
                {
                    throw;
                }
                // Exceptions in which BluetoothException.FindIn finds a Bluetooth exception are
                // rethrown unchanged; anything else is wrapped as an Unspecified
                // BluetoothException.
                throw new BluetoothException(BluetoothError.Unspecified, ex, "BinaryLineReader.ReadBytes");
            }
        }

        private void RemoveLeadingBytes(int numBytesToRemove)
        {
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
            // Counting stops at bufferSize, so a terminator run cut off by the end of the data is
            // finished on a later call through the index-0 case in Read.
            while (startIndex + count < bufferSize && IsNewLine(buffer[startIndex + count]))
            {
                count++;
            }
            return true;
        }

        private static bool IsNewLine(byte value)
        {
            return value == '\n' || value == '\r';
        }

        private int IndexOfNewLine()
        {
            for (int i = 0; i < bufferSize; i++)
            {
                if (IsNewLine(buffer[i])) return i;
            }
            return -1;
        }

        private byte[] RemoveLine(int newLineStartIndex, int newLineCount)
        {
            var line = new byte[newLineStartIndex];
            Buffer.BlockCopy(buffer, 0, line, 0, newLineStartIndex);
            int numBytesToRemove = newLineStartIndex + newLineCount;
            RemoveLeadingBytes(numBytesToRemove);
            return line;
        }
    }
}
