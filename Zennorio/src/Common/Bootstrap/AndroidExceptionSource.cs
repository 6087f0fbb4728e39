/*
 * Forwards every unhandled exception reported by the Android runtime to the ExceptionCaught event.
 */
using System;
using Android.Runtime;
using Mechanical.Bootstrap;
using Mechanical.Core;


namespace Zennorio.Common.Bootstrap {

	class AndroidExceptionSource : IExceptionSource {

		public event Action<Exception> ExceptionCaught;


		public AndroidExceptionSource() {
			AndroidEnvironment.UnhandledExceptionRaiser += OnAndroidUnhandledException;
		}


		private void OnAndroidUnhandledException(object sender, RaiseThrowableEventArgs e) {
			// If nobody is subscribed, just skip
			var action = ExceptionCaught;
			if(action.NotNullReference()) {
				action(e.Exception);
			}
		}

	}

}
