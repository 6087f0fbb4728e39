using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Readers
{
    /// <summary>
    /// Reads key/value pairs from a given reader and blocks reading until the stopwatch passes
    /// the target time specified by the key of the key/value pair.
    /// </summary>
    /// <typeparam name="T">The type of the values' contents.</typeparam>
    public class DelayReader<T> : ISerialPortReader<KeyValuePair<TimeSpan, T>>
    {
        private readonly ISerialPortReader<KeyValuePair<TimeSpan, T>> reader;
        private readonly Stopwatch stopwatch;

        /// <summary>
        /// The stopwatch starts at construction, so the keys are due times measured from creation.
        /// </summary>
        public DelayReader(ISerialPortReader<KeyValuePair<TimeSpan, T>> reader)
        {
            Ensure.That(reader).NotNull();
            this.reader = reader;
            stopwatch = new Stopwatch();
            stopwatch.Start();
        }

        public void Close()
        {
            try
            {
                reader.Close();
            }
            finally
            {
                // Reset also stops the stopwatch, so elapsed time stays zero afterwards.
                stopwatch.Reset();
            }
        }

        public bool IsOpen => reader.IsOpen;

        public bool Read(out KeyValuePair<TimeSpan, T> data)
        {
            if (!reader.Read(out data))
            {
                return false;
            }
            TimeSpan dueTime = data.Key;
            TimeSpan elapsed = stopwatch.Elapsed;
            // Late items are returned at once; replay never speeds up to catch up.
            if (elapsed < dueTime)
            {
                Thread.Sleep(dueTime - elapsed);
            }
            return true;
        }
    }
}
