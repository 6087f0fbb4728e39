/*
 * Turns a blocking reader into one whose Read throws TimeoutException when nothing arrives within
 * F3DReader.MaxTimeoutBetweenLines. The constructor starts a long-running task that reads the
 * inner reader in a loop and queues each value or exception in a BlockingCollection. Read polls
 * that queue in sleeps of at most 10 ms. When the inner reader signals end of data, the task
 * completes the queue. The next Read that finds the queue drained then disposes the queue and the
 * task, and every later Read returns false.
 */
using Zennorio.SerialPort.Zennorio3D;
using Mechanical.Conditions;
using Mechanical.Core;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zennorio.SerialPort.Readers
{
    /// <summary>
    /// Wraps a <see cref="ISerialPortReader{T}"/> into another <see cref="ISerialPortReader{T}"/> that throws
    /// a <see cref="TimeoutException"/> if no new lines were read in a specfied amount of time.
    /// </summary>
    /// <typeparam name="T">Type of the message read from the serial port.</typeparam>
    public class TimeoutReader<T> : ISerialPortReader<T>
    {
        private readonly ISerialPortReader<T> reader;
        private readonly Stopwatch stopwatch;
        private readonly TimeSpan maxSleepTime;
        /// <summary>
        /// Each entry holds either a value with a null exception or a default value with the
        /// exception; the field is set to null once Read has seen the end.
        /// </summary>
        private BlockingCollection<Tuple<T, Exception?>>? dataRead;
        private Task? readingTask;

        public TimeoutReader(ISerialPortReader<T> reader)
        {
            Ensure.That(nameof(reader), reader).NotNull();

            this.reader = reader;
            stopwatch = new Stopwatch();
            dataRead = new BlockingCollection<Tuple<T, Exception?>>();
            // Caps both Read's polling sleep and the producer's wait while a queued exception is
            // pending.
            maxSleepTime = TimeSpan.FromMilliseconds(10);

            // LongRunning gives Run its own thread, since it blocks in the inner Read
            // indefinitely.
            readingTask = Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        private void Run()
        {
            while (true)
            {
                try
                {
                    if (reader.Read(out T data))
                    {
                        dataRead!.Add(new Tuple<T, Exception?>(data, null));
                    }
                    else
                    {
                        // Completing the queue lets Read tell the end of data apart from a merely
                        // empty queue.
                        dataRead!.CompleteAdding();
                        break;
                    }
                }
                catch (Exception exception)
                {
                    exception.StoreFileLine();
                    try
                    {
                        // Exceptions are queued in order with the data and rethrown by Read as an
                        // IOException; the loop reads on once Read has taken them, or the inner
                        // reader was closed, so a reader failing on every call is not polled
                        // nonstop.
                        dataRead!.Add(new Tuple<T, Exception?>(default!, exception));
                        while (dataRead.Count > 0 && reader.IsOpen)
                            Thread.Sleep(maxSleepTime);
                    }
                    catch (Exception throwException)
                    {
                        // Once the queue is completed or released, the exception cannot be
                        // reported, so the loop stops; otherwise it is logged and reading goes on.
                        if (dataRead.NullReference() || dataRead!.IsAddingCompleted)
                            break;

                        Log.Error("Could not report exception!", throwException);
                    }
                }
            }
        }

        public void Close()
        {
            this.reader.Close();
        }

        /// <summary>
        /// Stays true while the queue exists, so items queued before the inner reader closed can
        /// still be taken.
        /// </summary>
        public bool IsOpen => this.reader.IsOpen || this.dataRead.NotNullReference();

        public bool Read(out T data)
        {
            // Measures the time spent in this call only; the finally block resets it so each Read
            // gets the full timeout.
            this.stopwatch.Start();
            try
            {
                while (true)
                {
                    if (this.dataRead.NullReference())
                    {
                        data = default!;
                        return false;
                    }
                    if (this.dataRead!.TryTake(out Tuple<T, Exception?>? tuple))
                    {
                        if (tuple.Item2.NotNullReference())
                        {
                            // The inner exception is wrapped, so callers see an IOException even
                            // when the inner reader threw a TimeoutException.
                            throw new IOException("The serial port threw an exception!", tuple.Item2).StoreFileLine();
                        }
                        data = tuple.Item1;
                        return true;
                    }
                    // IsCompleted holds only when adding has completed and the queue is empty, so
                    // all queued items are delivered before false is returned.
                    if (this.dataRead.IsCompleted)
                    {
                        this.dataRead.Dispose();
                        Interlocked.Exchange(ref this.dataRead, null);
                        // The task has already left its loop after CompleteAdding, so this wait
                        // ends promptly.
                        this.readingTask!.Wait();
                        this.readingTask.Dispose();
                        this.readingTask = null;

                        data = default!;
                        return false;
                    }

                    var elapsedTimeout = this.stopwatch.Elapsed;

                    if (elapsedTimeout > F3DReader.MaxTimeoutBetweenLines)
                        throw new TimeoutException("The Read method of the abstract serial port has timed out!");

                    var remaining = F3DReader.MaxTimeoutBetweenLines - elapsedTimeout;
                    // Sleeping no longer than the remaining time keeps the timeout check accurate;
                    // e.g. with 4 ms left it sleeps 4 ms, not 10.
                    Thread.Sleep(remaining > this.maxSleepTime ? this.maxSleepTime : remaining);
                }
            }
            finally
            {
                this.stopwatch.Reset();
            }
        }
    }
}
