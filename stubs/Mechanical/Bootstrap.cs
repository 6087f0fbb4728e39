// Stand-in for the Mechanical library: Mechanical.Bootstrap (exception sources and sinks, the UI thread handler interface).
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Mechanical.Bootstrap
{
	public interface IExceptionSource
	{
		event Action<Exception> ExceptionCaught;
	}

	public interface IExceptionSink
	{
		void Handle(Exception exception);
	}

	public interface IUIThreadHandler
	{
		bool IsOnUIThread();
		void Invoke(Action action);
		Task InvokeAsync(Action action);
	}

	// Unhandled exceptions of the AppDomain.
	public class AppDomainExceptionSource : IExceptionSource
	{
		public event Action<Exception> ExceptionCaught;

		public AppDomainExceptionSource()
		{
			AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
			{
				var ex = e.ExceptionObject as Exception ?? new Exception("Unhandled non-exception object!").Store("exceptionObject", e.ExceptionObject);
				ExceptionCaught?.Invoke(ex);
			};
		}
	}

	// Faulted tasks whose exception nobody observed; they are marked observed once reported.
	public class UnobservedTaskExceptionSource : IExceptionSource
	{
		public event Action<Exception> ExceptionCaught;

		public UnobservedTaskExceptionSource()
		{
			TaskScheduler.UnobservedTaskException += (sender, e) =>
			{
				ExceptionCaught?.Invoke(e.Exception);
				e.SetObserved();
			};
		}
	}

	public class LogExceptionSink : IExceptionSink
	{
		public void Handle(Exception exception)
		{
			if (exception != null)
				Log.Error("Exception caught!", exception);
		}
	}

	public class TraceExceptionSink : IExceptionSink
	{
		public void Handle(Exception exception)
		{
			if (exception != null)
				Trace.WriteLine(SafeString.DebugPrint(exception));
		}
	}
}
