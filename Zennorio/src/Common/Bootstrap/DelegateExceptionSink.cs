/*
 * Passes each non-null exception to a delegate, one report at a time. An exception raised while a
 * report is in progress is logged and dropped.
 */
using System;
using System.Threading;
using Mechanical.Bootstrap;
using Mechanical.Core;

namespace Zennorio.Common.Bootstrap {
	public class DelegateExceptionSink : IExceptionSink {
		private const int TRUE = 1;
		private const int FALSE = 0;


		private readonly Action<Exception> handler;
		private int isHandlingException = FALSE;


		public DelegateExceptionSink(Action<Exception> onException) {
			handler = onException ?? throw new ArgumentNullException(nameof(onException));
		}


		/// <summary>
		/// CompareExchange changes the flag only when it holds the opposite value. With the flag at
		/// 0, a call with true stores 1 and reports false; an overlapping second call then sees 1
		/// and reports true.
		/// </summary>
		private void SetIsHandlingExceptions(bool newValue, out bool oldValue) {
			var target = (newValue ? TRUE : FALSE);
			var comparand = (newValue ? FALSE : TRUE);
			int oldIntValue = Interlocked.CompareExchange(
				ref isHandlingException,
				target,
				comparand
			);
			oldValue = (oldIntValue == TRUE);
		}

		private void BeginExceptionHandling(Exception exception) {
			// If we report an error in an error handler
			SetIsHandlingExceptions(true, out bool prevState);
			if(prevState) {
				Log.Error("An error report is already being sent, a new report will NOT be created for this new one");
				return;
			}
			try {
				// Otherwise, we report about the error
				handler(exception);
			} finally {
				// Reset in finally so later exceptions are still reported even if the handler
				// throws.
				SetIsHandlingExceptions(false, out bool _);
			}
		}


		public void Handle(Exception exception) {
			if(exception == null) {
				return;
			}
			BeginExceptionHandling(exception);
		}
	}

}
