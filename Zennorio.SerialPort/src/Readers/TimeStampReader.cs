using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.SerialPort.Readers
{
    /// <summary>
    /// Wraps a <see cref="ISerialPortReader{T}"/> into another <see cref="ISerialPortReader{T}"/> that returns a time stamp with every read value.
    /// </summary>
    /// <typeparam name="T">Type of the message read from the serial port.</typeparam>
    public class TimeStampReader<T> : ISerialPortReader<KeyValuePair<TimeSpan, T>>, ITimeStampReader
    {
        private readonly ISerialPortReader<T> reader;
        private readonly Stopwatch stopwatch;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeStampReader{T}"/> class.
        /// </summary>
        /// <param name="reader">The serial port reader who's data will be timestamped.</param>
        public TimeStampReader(ISerialPortReader<T> reader)
        {
            Ensure.That(reader).NotNull();

            this.reader = reader;
            stopwatch = new Stopwatch();
            // Timestamps are measured from construction until SetStartTime restarts the clock.
            stopwatch.Start();
        }

        public void Close()
        {
            try
            {
                this.reader.Close();
            }
            catch (Exception exception)
            {
                exception.StoreFileLine();
                // The elapsed time is attached to the exception before the clock is reset.
                exception.Store("timestamp", this.stopwatch.Elapsed);
                throw;
            }
            finally
            {
                this.stopwatch.Reset();
            }
        }

        public bool IsOpen => this.reader.IsOpen;

        public bool Read(out KeyValuePair<TimeSpan, T> data)
        {
            try
            {
                if (reader.Read(out var value))
                {
                    data = new KeyValuePair<TimeSpan, T>(this.ElapsedTime, value);
                    return true;
                }
                data = default;
                return false;
            }
            catch (Exception exception)
            {
                exception.StoreFileLine();
                // Failures carry the time they happened, to match them with the timestamps of good
                // readings.
                exception.Store("timestamp", this.ElapsedTime);
                throw;
            }
        }

        /// <summary>
        /// Restarts the time stamp that is prefixed to new data packets.
        /// </summary>
        public void SetStartTime()
        {
            this.stopwatch.Restart();
        }

        public TimeSpan ElapsedTime => this.stopwatch.Elapsed;
    }
}
