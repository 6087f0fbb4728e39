/*
 * Passes timed readings through from an inner reader and logs each reading's raw bytes to a file.
 * Each inner item carries an elapsed time plus a text and a byte array. Read appends the bytes to
 * FilePath through BinarySerialLogFile.Append, stamped with an absolute UTC time (construction
 * time plus the elapsed offset). It then returns only the elapsed time and the text.
 */
using System;
using System.Collections.Generic;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.SerialPort.Readers
{
    public class BinarySerializationReader : ISerialPortReader<KeyValuePair<TimeSpan, string>>
    {
        private readonly ISerialPortReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>> reader;
        private readonly DateTime startTime;

        public BinarySerializationReader(
            ISerialPortReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>> reader,
            string filePath)
        {

            // The path is checked before the reader, so a bad path throws ArgumentException even
            // when reader is also null.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("Invalid file path!");
            }
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            FilePath = filePath;
            // Captured once, in UTC; each reading's offset is added to it to form the logged time.
            startTime = DateTime.UtcNow;
        }

        public string FilePath { get; }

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

        public bool Read(out KeyValuePair<TimeSpan, string> dataOut)
        {
            // A closed reader gives no more readings; one that closes itself after serving its
            // last reading still has that reading logged and returned.
            if (!IsOpen)
            {
                dataOut = new KeyValuePair<TimeSpan, string>();
                return false;
            }

            KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>> line;
            try
            {
                // A false result from the inner reader is passed on, and nothing is logged.
                if (!reader.Read(out line))
                {
                    dataOut = new KeyValuePair<TimeSpan, string>(); ;
                    return false;
                }
            }
            catch (TimeoutException)
            {
                // Timeouts are rethrown as they are, skipping the StoreFileLine call made for
                // every other exception.
                throw;
            }
            catch (Exception ex)
            {
                ex.StoreFileLine();
                throw;
            }

            // save the data we receive to the file
            BinarySerialLogFile.Append(FilePath, startTime + line.Key, line.Value.Value);
            // the key is the reading time since start
            dataOut = new KeyValuePair<TimeSpan, string>(line.Key, line.Value.Key);
            return true;
        }
    }
}
