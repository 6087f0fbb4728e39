/*
 * Runs a callback once after a delay by arming a CancellationTokenSource whose cancellation
 * invokes it. InvokeAfter creates a source if none exists and schedules its cancellation. When the
 * timer fires, InvokeCallback disposes the source and runs the callback, so the next InvokeAfter
 * arms a fresh one. Cancel and Dispose drop the pending source without cancelling it, so its
 * callback does not run.
 */
using System;
using System.Threading;

namespace Zennorio.Common
{
    /// <summary>
    /// NOT THREAD SAFE!
    /// Invokes a passed callback after the delay interval, once per activation call.
    /// Reusable after each invocation. Timer does not keep restarting itself.
    /// </summary>
    public class DelayedDelegate : IDisposable
    {
        /// <summary>
        /// Also used as the lock object for every state change.
        /// </summary>
        private readonly Action action;
        private bool isDisposed;
        private CancellationTokenSource cts;

        public DelayedDelegate(Action callback)
        {
            action = callback ?? throw new ArgumentNullException(nameof(callback));
            CreateNewCTS();
        }

        private void ReleaseCTS()
        {
            if (cts != null)
            {
                cts.Dispose();
                cts = null;
            }
        }

        private void CreateNewCTS()
        {
            cts = new CancellationTokenSource();
            // The callback is tied to the token, so it runs when the timer set in InvokeAfter
            // cancels this source.
            cts.Token.Register(InvokeCallback);
        }

        private void InvokeCallback()
        {
            lock (action)
            {
                if (isDisposed)
                    return;

                // Clearing the source lets a later InvokeAfter arm a new one; the action runs
                // after the lock is released, so the lock is not held while it executes.
                ReleaseCTS();
            }

            action();
        }

        public void Dispose()
        {
            lock (action)
            {
                isDisposed = true;

                ReleaseCTS();
            }
        }

        public void InvokeAfter(TimeSpan delay)
        {
            if (delay < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(delay));

            lock (action)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(null);

                if (cts == null)
                    CreateNewCTS();

                // If this source is already armed, CancelAfter replaces its pending delay, so
                // repeated calls before it fires move the single invocation rather than adding
                // more.
                cts.CancelAfter(delay);
            }
        }

        public void Cancel()
        {
            lock (action)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(null);

                ReleaseCTS();
            }
        }
    }
}
