using System;
using System.Threading;
using System.Threading.Tasks;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.Collections;

namespace Zennorio.SerialPort.Readers
{
    public static class EventReader
    {
        public enum CloseReason { PortClosed, Dispose, UnderlyingPortClosed = PortClosed, UserAction = Dispose }

        public static EventReader<T> From<T>(ISerialPortReader<T> reader) => new EventReader<T>(reader);

    }
    /// <summary>
    /// Runs a reader on a long-running background task and reports data, errors and closing as
    /// events.
    /// </summary>
    public class EventReader<T> : DisposableObject
    {
        private const int InvalidCloseReason = -1;

        private readonly object closeSyncLock = new object();

        /// <summary>
        /// Holds the first close reason as an int; CompareExchange sets it only while it is still
        /// -1, so whichever of end-of-data or Dispose comes first wins.
        /// </summary>
        private int closeReason = InvalidCloseReason;
        private event Action<T> PrivateDataReceived;
        private event Action<Exception> PrivateErrorReceived;
        private event Action<EventReader.CloseReason> PrivateClosed;

        private Task task;

        private ISerialPortReader<T> reader;

        public EventReader(ISerialPortReader<T> reader)
        {
            Ensure.That(reader).NotNull();
            this.reader = reader;
            // The task starts in the constructor, so data arriving before handlers are attached is
            // dropped.
            task = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Will be invoked if data has arrived.
        /// Will *not* be invoked when the object is disposed.
        /// </summary>
        public event Action<T> DataReceived
        {
            add
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(null).StoreFileLine();
                }
                PrivateDataReceived += value;
            }
            remove
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(null).StoreFileLine();
                }
                PrivateDataReceived -= value;
            }
        }

        /// <summary>
        /// Will be invoked if an exception was thrown.
        /// Will *not* be invoked when the object is disposed.
        /// </summary>
        public event Action<Exception> ErrorReceived
        {
            add
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(null).StoreFileLine();
                }
                PrivateErrorReceived += value;
            }
            remove
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(null).StoreFileLine();
                }
                PrivateErrorReceived -= value;
            }
        }

        /// <summary>
        /// Will be invoked if the port will be closed.
        /// Will *not* be invoked when the object is disposed.
        /// </summary>
        public event Action<EventReader.CloseReason> Closed
        {
            add
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(null).StoreFileLine();
                }
                PrivateClosed += value;
            }
            remove
            {
                if (IsDisposed)
                {
                    throw new ObjectDisposedException(null).StoreFileLine();
                }
                PrivateClosed -= value;
            }
        }

        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                BeginClose();
            }
            base.OnDispose(disposing);
        }

        private void RaiseDataReceived(T data)
        {
            // Grab a private copy of the delegate:
            var dataReceived = PrivateDataReceived;
            if (dataReceived == null)
            {
                return;
            }

            // Upon handling data we do not allow exceptions.
            try
            {
                dataReceived(data);
            }
            catch
            {
            }
        }

        private void RaiseErrorReceived(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            // Grab a private copy of the delegate:
            var errorReceived = PrivateErrorReceived;
            if (errorReceived == null)
            {
                return;
            }

            try
            {
                errorReceived(exception);
            }
            catch
            {
            }
        }

        private void RaiseClosed(EventReader.CloseReason reason)
        {
            var closed = PrivateClosed;
            if (closed == null)
            {
                return;
            }

            try
            {
                closed(reason);
            }
            catch
            {
            }
        }

        private void Run()
        {
            T data;
            var myReader = reader;

            while (true)
            {
                try
                {
                    if (myReader.Read(out data))
                    {
                        RaiseDataReceived(data);
                    }
                    else
                    {
                        // Marks the close as PortClosed unless Dispose already set Dispose.
                        Interlocked.CompareExchange(ref closeReason, (int)EventReader.CloseReason.PortClosed,
                            InvalidCloseReason);
                        // If reader returns false, the port must have been closed
                        BeginClose();
                        // Closed is raised on the reading task after the reader is closed.
                        RaiseClosed((EventReader.CloseReason)closeReason);
                        break;
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    ex.StoreFileLine();
                    // Other errors are reported and reading continues with the next Read.
                    RaiseErrorReceived(ex);
                }
            }

            // Clear all handlers
            lock (closeSyncLock)
            {
                PrivateDataReceived = null;
                PrivateErrorReceived = null;
                PrivateClosed = null;
            }

            // The task disposes this object when reading ends, so a port closed from outside also
            // disposes the EventReader.
            Dispose();
        }

        /// <summary>
        /// Closes the reader and prevents further attempt to read something.
        /// After this method was called, no further items will be read.
        /// </summary>
        private void BeginClose()
        {
            lock (closeSyncLock)
            {
                // This can be "true" if the port was closed.
                if (reader == null)
                {
                    return;
                }
                try
                {
                    Interlocked.CompareExchange(ref closeReason, (int)EventReader.CloseReason.Dispose,
                        InvalidCloseReason);
                    reader.Close();
                }
                catch (Exception ex)
                {
                    Log.Warn("Trying to close the serial port resulted in an exception!", ex);
                }
                finally
                {
                    // Cleared even if Close throws, so closing is attempted only once.
                    reader = null;
                }
            }
        }

        /// <summary>
        /// Disposes the EventReader object and blocks until the reading task has finished.
        /// </summary>
        public void DisposeAndWait()
        {
            Dispose();
            Task currentTask;
            lock (closeSyncLock)
            {
                currentTask = this.task;
            }
            // Wait until the task finished:
            if (currentTask != null)
            {
                // Must not be called from a handler on the reading task, since that task would
                // wait for itself.
                currentTask.Wait();
                currentTask.Dispose();
            }
        }
    }
}
