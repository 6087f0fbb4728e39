using System;
using System.Collections.Generic;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.SerialPort.Readers
{
    /// <summary>
    /// Wraps a <see cref="ISerialPortReader{T}"/> of type <c><see cref="KeyValuePair{TimeSpan, T}"/></c> into another <see cref="ISerialPortReader{T}"/> discarding the timestamp.
    /// </summary>
    /// <typeparam name="T">Type of the message read from the serial port.</typeparam>
    public class TimeStripReader<T> : ISerialPortReader<T>
    {
        private readonly ISerialPortReader<KeyValuePair<TimeSpan, T>> reader;
        
        public TimeStripReader(ISerialPortReader<KeyValuePair<TimeSpan, T>> reader)
        {
            Ensure.That(reader).NotNull();

            this.reader = reader;
        }

        public void Close()
        {
            this.reader.Close();
        }

        public bool IsOpen => this.reader.IsOpen;

        public bool Read(out T data)
        {
            // The timestamp is dropped; a false result passes through unchanged.
            if (reader.Read(out var result))
            {
                data = result.Value;
                return true;
            }

            data = default;
            return false;
        }
    }
}
