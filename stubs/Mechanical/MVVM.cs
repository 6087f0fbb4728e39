// Stand-in for the Mechanical library: Mechanical.MVVM (UI: run code on the UI thread of the registered IUIThreadHandler).
using System;
using System.Threading.Tasks;
using Mechanical.Bootstrap;

namespace Mechanical.MVVM
{
	// The handler is installed with AppCore.Register(IUIThreadHandler).
	public static class UI
	{
		private static volatile IUIThreadHandler handler;

		internal static IUIThreadHandler Handler
		{
			get => handler ?? throw new InvalidOperationException("No UI thread handler registered (AppCore.Register)!");
			set => handler = value;
		}

		// Runs the action on the UI thread and waits for it; inline when already on it.
		public static void Invoke(Action action)
		{
			if (action is null)
				throw new ArgumentNullException(nameof(action));
			var h = Handler;
			if (h.IsOnUIThread())
				action();
			else
				h.Invoke(action);
		}

		public static T Invoke<T>(Func<T> func)
		{
			if (func is null)
				throw new ArgumentNullException(nameof(func));
			T result = default(T);
			Invoke(() => { result = func(); });
			return result;
		}

		// Posts the action to the UI thread; the task ends when it has run.
		public static Task InvokeAsync(Action action)
		{
			if (action is null)
				throw new ArgumentNullException(nameof(action));
			return Handler.InvokeAsync(action);
		}
	}
}
