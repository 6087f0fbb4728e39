/*
 * Base for a serial port that is opened once and closed once, with the stream supplied by a
 * subclass through OpenStream. The state field moves Unopened, Open, Closing, Closed, and each
 * step is taken with Interlocked.CompareExchange so only one caller makes it. Disposing first
 * waits until the port has been open at least 500 ms, then disposes the stream and sleeps one more
 * second. Read and Write reach the stream only while Open, and errors raised after the port has
 * left Open are dropped.
 */
using System;
using System.IO;
using System.Threading;
using Mechanical.Core;
using Mechanical.Conditions;

namespace Zennorio.SerialPort
{
    public abstract class SafeSerialStream : DisposableObject, IBinarySerialPortReader, IBinarySerialPortWriter
    {
        protected Stream stream;

        /// <summary>
        /// Holds a SerialPortState as an int so Interlocked can update it.
        /// </summary>
        private int state;
        protected enum SerialPortState
        {
            Unopened = 0,
            Open = 1,
            Closing = 2,
            Closed = 3
        }

        /// <summary>
        /// Tick 0 marks a port that never opened a stream, so no minimum open time applies.
        /// </summary>
        private static readonly DateTime InvalidOpenTime = new DateTime(0L, DateTimeKind.Utc);
        private static readonly TimeSpan MinOpenTime = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan WaitAfterClose = TimeSpan.FromSeconds(1);

        protected abstract Stream OpenStream();
        
        private DateTime utcOpenTime = InvalidOpenTime;

        protected SafeSerialStream()
        {
        }

        protected override void OnDisposing(bool disposing)
        {
            // The first exchange moves an unopened port to Closing; only if the port was not
            // Unopened does the second try Open. Only the caller that wins one of them enforces
            // the minimum open time.
            if (Interlocked.CompareExchange(ref state, (int)SerialPortState.Closing, (int)SerialPortState.Unopened) == (int)SerialPortState.Unopened ||
                Interlocked.CompareExchange(ref state, (int)SerialPortState.Closing, (int)SerialPortState.Open) == (int)SerialPortState.Open)
            {
                if (utcOpenTime != InvalidOpenTime)
                {
                    var difference = DateTime.UtcNow - utcOpenTime;

                    if (difference < MinOpenTime)
                    {
                        // Disposed 200 ms after Open, the port sleeps the remaining 300 ms.
                        Thread.Sleep(MinOpenTime - difference);
                    }

                    utcOpenTime = InvalidOpenTime;
                }
            }

            base.OnDisposing(disposing);
        }

        protected override void OnDispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    try
                    {
                        if (stream.NotNullReference())
                        {
                            try
                            {
                                stream.Dispose();
                            }
                            finally
                            {
                                stream = null;
                            }
                        }
                    }
                    finally
                    {
                        // Only the Closing state set in OnDisposing reaches Closed here, followed
                        // by the one-second sleep; a port that was never opened sleeps too.
                        if (Interlocked.CompareExchange(ref state, (int)SerialPortState.Closed, (int)SerialPortState.Closing) == (int)SerialPortState.Closing)
                        {
                            Thread.Sleep(WaitAfterClose);
                        }
                    }
                }
            }
            finally
            {
                base.OnDispose(disposing);
            }
        }

        void ISerialPortBase.Close()
        {
            Dispose();
        }

        public bool IsOpen
        {
            get
            {
                if (IsDisposed)
                {
                    return false;
                }

                return state == (int)SerialPortState.Open;
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (IsDisposed)
            {
                return 0;
            }

            switch ((SerialPortState)state)
            {
                case SerialPortState.Unopened:
                    throw new InvalidOperationException("Serial port has not yet been opened!").StoreFileLine();
                case SerialPortState.Closing:
                case SerialPortState.Closed:
                    return 0;
                case SerialPortState.Open:
                default:
                    break;
            }

            try
            {
                var bytes = stream.Read(buffer, offset, count);

                // A zero-length read is the end of the stream, so the port disposes itself and
                // later Reads return 0.
                if (bytes == 0)
                {
                    Dispose();
                }

                return bytes;
            }
            catch (Exception x)
            {
                // Rethrown only while still Open; an error caused by a close that has already
                // started makes Read return 0.
                if (state == (int)SerialPortState.Open)
                {
                    x.StoreFileLine();
                    throw;
                }
            }

            return 0;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(null).StoreFileLine();
            }

            if (state != (int)SerialPortState.Open)
            {
                throw new InvalidOperationException("Serial port is not open!")
                    .Store("portState", (SerialPortState)state);
            }

            try
            {
                stream.Write(buffer, offset, count);
            }
            catch (Exception x)
            {
                // As in Read, an error after the close began is dropped and Write returns
                // normally.
                if (state == (int)SerialPortState.Open)
                {
                    x.StoreFileLine();
                    throw;
                }
            }
        }

        public void Open()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(null).StoreFileLine();
            }

            if (state != (int)SerialPortState.Unopened)
            {
                throw new InvalidOperationException("Serial can only be opened once!")
                    .Store("portState", (SerialPortState)state);
            }

            try
            {
                // State turns Open before OpenStream runs, so a concurrent Open that lost this
                // exchange returns without opening anything.
                if (Interlocked.CompareExchange(ref state, (int)SerialPortState.Open, (int)SerialPortState.Unopened) == (int)SerialPortState.Unopened)
                {
                    stream = OpenStream();
                    utcOpenTime = DateTime.UtcNow;
                }
            }
            catch (Exception x)
            {
                // If OpenStream throws, the port disposes itself, any error from that cleanup is
                // dropped, and the original exception propagates; the port cannot be opened again.
                x.StoreFileLine();

                try
                {
                    Dispose();
                }
                catch
                {
                }

                throw;
            }
        }
    }
}
