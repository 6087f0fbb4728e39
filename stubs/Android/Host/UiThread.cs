// Stand-in for Android's main thread: one thread with a message queue (the Looper) and a SynchronizationContext that posts to it.
using System;
using System.Collections.Generic;
using System.Threading;

namespace AndroidHost {

	internal sealed class UiThread {

		private readonly Queue<Action> queue = new Queue<Action>();
		private readonly HashSet<Timer> timers = new HashSet<Timer>();
		private readonly Thread thread;
		private readonly Action<Exception> unhandled;
		private int delayed;
		private bool running = true, busy;

		internal UiThread(Action<Exception> unhandled) {
			this.unhandled = unhandled;
			thread = new Thread(Loop) { IsBackground = true, Name = "main" };
			thread.Start();
		}

		internal bool IsCurrent => Thread.CurrentThread == thread;

		internal bool IsIdle {
			get {
				lock( queue )
					return queue.Count == 0 && !busy && Volatile.Read(ref delayed) == 0;
			}
		}

		internal void Post(Action action) {
			lock( queue ) {
				queue.Enqueue(action);
				Monitor.Pulse(queue);
			}
		}

		internal void PostDelayed(Action action, long delayMillis) {
			Interlocked.Increment(ref delayed);
			Timer timer = null;
			timer = new Timer(_ => {
				lock( timers )
					timers.Remove(timer);
				timer.Dispose();
				Post(action);
				Interlocked.Decrement(ref delayed);
			});
			lock( timers )
				timers.Add(timer);
			timer.Change(Math.Max(0, delayMillis), Timeout.Infinite);
		}

		internal void Stop() {
			// Actions queued before this one still run, whereas Looper.quit on Android discards
			// pending messages.
			Post(() => running = false);
			if( !IsCurrent )
				thread.Join(5000);
		}

		private void Loop() {
			SynchronizationContext.SetSynchronizationContext(new Context(this));
			while( running ) {
				Action action;
				lock( queue ) {
					while( queue.Count == 0 )
						Monitor.Wait(queue);
					action = queue.Dequeue();
					busy = true;
				}
				try {
					action();
				} catch( Exception e ) {
					unhandled(e);
				} finally {
					lock( queue )
						busy = false;
				}
			}
		}

		private sealed class Context : SynchronizationContext {
			private readonly UiThread ui;

			internal Context(UiThread ui) {
				this.ui = ui;
			}

			public override void Post(SendOrPostCallback d, object state) => ui.Post(() => d(state));

			public override void Send(SendOrPostCallback d, object state) {
				if( ui.IsCurrent ) {
					d(state);
					return;
				}
				using( var done = new ManualResetEventSlim() ) {
					Exception error = null;
					ui.Post(() => {
						try {
							d(state);
						} catch( Exception e ) {
							error = e;
						} finally {
							done.Set();
						}
					});
					done.Wait();
					if( error != null )
						System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
				}
			}

			public override SynchronizationContext CreateCopy() => this;
		}
	}
}
