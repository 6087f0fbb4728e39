/*
 * Runs actions on the Android main thread through the current activity. A thread counts as the UI
 * thread when its looper is the main looper.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Mechanical.Bootstrap;
using Mechanical.Conditions;
using Mechanical.Core;



namespace Zennorio.Common.Bootstrap {

	class AndroidUIHandler : IUIThreadHandler {

		public bool IsOnUIThread() {
			return (Looper.MyLooper() == Looper.MainLooper);
		}


		public void Invoke(Action action) {
			var activity = ZennorioApp.CurrentActivity;
			var waitHandle = new ManualResetEvent(false);
			Exception exception = null;

			activity.RunOnUiThread(() => {
				try {
					action();
				} catch(Exception ex) {
					exception = ex;
				}
				waitHandle.Set();
			});

			// Blocks the caller until the posted action has run, then rethrows any exception from
			// it wrapped in TargetInvocationException.
			waitHandle.WaitOne();

			if(exception.NotNullReference()) {
				throw new TargetInvocationException(
					"An error occurred while dispatching a call to the UI Thread",
					exception
				)
					.StoreFileLine();
			}
		}



		public Task InvokeAsync(Action action) {
			var activity = ZennorioApp.CurrentActivity;
			var tsc = new TaskCompletionSource<object>();
			// If posting to the UI thread itself fails, that failure goes into the returned task
			// instead of being thrown.
			try {
				activity.RunOnUiThread(() => {
					try {
						action();
						tsc.SetResult(null);
					} catch(Exception ex) {
						tsc.SetException(ex);
					}
				});
			} catch(Exception ex) {
				tsc.SetException(ex);
			}
			return tsc.Task;
		}

	}

}
