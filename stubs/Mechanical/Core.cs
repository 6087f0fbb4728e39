// Stand-in for the Mechanical library: Mechanical.Core (AppCore exception routing, Log, SafeString, DisposableObject, Substring, Enum<T>).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Mechanical.Bootstrap;
using Mechanical.Conditions;
using Mechanical.MagicBag;
using Mechanical.MVVM;

namespace Mechanical.Core
{
	public static class CoreExtensions
	{
		public static bool NullReference<T>(this T obj) => obj is null;
		public static bool NotNullReference<T>(this T obj) => obj is not null;
		public static bool NullOrEmpty(this string s) => string.IsNullOrEmpty(s);
		public static bool NullOrWhiteSpace(this string s) => string.IsNullOrWhiteSpace(s);
		public static string InvariantPrint<T>(this T value) => SafeString.InvariantPrint(value);
		public static EnumWrapper<T> Wrap<T>(this T value) where T : struct, Enum => new EnumWrapper<T>(value);

		public static void HandleException(this Exception ex, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
			=> AppCore.HandleException(ex, filePath, memberName, lineNumber);

		public static void Handle(this Exception ex, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
			=> AppCore.HandleException(ex, filePath, memberName, lineNumber);
	}

	// Formatting that never throws: bad formats and odd arguments still give a string.
	public static class SafeString
	{
		public static string Format(IFormatProvider provider, string format, params object[] args)
		{
			if (format is null)
				return string.Empty;
			try
			{
				return string.Format(provider, format, args ?? new object[0]);
			}
			catch (Exception)
			{
				return format + " (arguments: " + string.Join(", ", (args ?? new object[0]).Select(DebugPrint)) + ")";
			}
		}

		public static string Format(string format, params object[] args) => Format(CultureInfo.CurrentCulture, format, args);

		public static string InvariantFormat(string format, params object[] args) => Format(CultureInfo.InvariantCulture, format, args);

		// Strings, text slices, types, cultures and collections are shown as DebugPrint shows them; numbers keep their format specifiers.
		public static string DebugFormat(string format, params object[] args)
			=> Format(CultureInfo.InvariantCulture, format, args?.Select(a => a is IFormattable && !(a is Enum) ? a : DebugPrint(a)).ToArray());

		public static string Print(object value, IFormatProvider provider)
		{
			try
			{
				return value is IFormattable f ? f.ToString(null, provider) : (value?.ToString() ?? string.Empty);
			}
			catch (Exception ex)
			{
				return "<" + value.GetType().FullName + ".ToString() threw " + ex.GetType().Name + ">";
			}
		}

		public static string InvariantPrint(object value) => Print(value, CultureInfo.InvariantCulture);

		public static string DebugPrint(object value)
		{
			try
			{
				switch (value)
				{
				case null:
					return "null";
				case string s:
					return "\"" + s + "\"";
				case Substring sub:
					return sub.Origin is null ? "null" : "\"" + sub.ToString() + "\"";
				case Type t:
					return t.FullName ?? t.Name;
				case CultureInfo c:
					return c.Name.Length == 0 ? "InvariantCulture" : c.Name;
				case Exception ex:
					return PrintException(ex);
				case Enum e:
					return e.GetType().Name + "." + e.ToString();
				case IFormattable f:
					return f.ToString(null, CultureInfo.InvariantCulture);
				case IEnumerable items:
					return "[" + string.Join(", ", items.Cast<object>().Select(DebugPrint)) + "]";
				default:
					return value.ToString();
				}
			}
			catch (Exception ex)
			{
				return "<" + value.GetType().FullName + " could not be printed: " + ex.GetType().Name + ">";
			}
		}

		// The full dump: type, message, the stored data, the stack trace, then the inner exceptions.
		private static string PrintException(Exception ex)
		{
			var sb = new StringBuilder();
			sb.Append(ex.GetType().FullName).Append(": ").Append(ex.Message).AppendLine();
			foreach (DictionaryEntry entry in ex.Data)
				sb.Append("  ").Append(entry.Key).Append(" = ").Append(entry.Value is string s ? s : DebugPrint(entry.Value)).AppendLine();
			if (ex.StackTrace != null)
				sb.AppendLine(ex.StackTrace);
			var inners = ex is AggregateException ag ? ag.InnerExceptions.ToArray() : (ex.InnerException is null ? new Exception[0] : new[] { ex.InnerException });
			foreach (var inner in inners)
				sb.Append("---> ").Append(PrintException(inner));
			return sb.ToString();
		}
	}

	public interface ILog
	{
		void Debug(string message, Exception ex = null);
		void Warn(string message, Exception ex = null);
		void Error(string message, Exception ex = null);
	}

	// Static facade over AppCore.Log; nothing is written while no logger is installed.
	public static class Log
	{
		public static void Debug(string message, Exception ex = null) => AppCore.Log?.Debug(message, ex);
		public static void Warn(string message, Exception ex = null) => AppCore.Log?.Warn(message, ex);
		public static void Error(string message, Exception ex = null) => AppCore.Log?.Error(message, ex);
	}

	public class AppCore
	{
		private static readonly object sync = new object();
		private static readonly List<IExceptionSink> sinks = new List<IExceptionSink>();
		private static readonly List<IExceptionSink> criticalSinks = new List<IExceptionSink>();
		private static ILog log;
		private static IMagicBag magicBag;

		protected AppCore()
		{
		}

		public static ILog Log
		{
			get { lock (sync) return log; }
			set { lock (sync) log = value; }
		}

		public static IMagicBag MagicBag
		{
			get { lock (sync) return magicBag; }
			set { lock (sync) magicBag = value; }
		}

		// Exceptions from a source are critical (unhandled): they go to the sinks registered with includeCriticals: true.
		public static void Register(IExceptionSource source)
		{
			Ensure.That(source).NotNull();
			source.ExceptionCaught += ex => Route(ex, critical: true);
		}

		public static void Register(IExceptionSink sink, bool includeCriticals)
		{
			Ensure.That(sink).NotNull();
			lock (sync)
			{
				var list = includeCriticals ? criticalSinks : sinks;
				if (!list.Contains(sink))
					list.Add(sink);
			}
		}

		// The handler UI.Invoke and UI.InvokeAsync run on.
		public static void Register(IUIThreadHandler uiThreadHandler)
		{
			Ensure.That(uiThreadHandler).NotNull();
			UI.Handler = uiThreadHandler;
		}

		// Reports an exception that was caught and dealt with: it goes to the normal sinks. Never throws.
		public static void HandleException(Exception ex, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		{
			if (ex is null)
				return;
			ex.StoreFileLine(filePath, memberName, lineNumber);
			Route(ex, critical: false);
		}

		private static void Route(Exception ex, bool critical)
		{
			if (ex is null)
				return;
			IExceptionSink[] targets;
			lock (sync)
				targets = (critical ? criticalSinks : sinks).ToArray();
			foreach (var sink in targets)
			{
				try
				{
					sink.Handle(ex);
				}
				catch (Exception)
				{
					// a failing sink must not stop the others, nor reach the caller
				}
			}
		}
	}

	public interface IDisposableObject : IDisposable
	{
		bool IsDisposed { get; }
	}

	public abstract class DisposableObject : IDisposableObject
	{
		private readonly object disposeLock = new object();
		private volatile bool isDisposed;

		protected DisposableObject()
		{
		}

		~DisposableObject()
		{
			Dispose(false);
		}

		public bool IsDisposed => isDisposed;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if (!isDisposed)
			{
				lock (disposeLock)
				{
					if (!isDisposed)
					{
						OnDisposing(disposing);
						OnDispose(disposing);
						isDisposed = true;
					}
				}
			}
		}

		// Runs first: the object is still fully usable.
		protected virtual void OnDisposing(bool disposing)
		{
		}

		// Releases resources; managed ones only when disposing is true.
		protected virtual void OnDispose(bool disposing)
		{
		}
	}

	// A slice of a string, without copying it.
	public struct Substring
	{
		public Substring(string origin)
			: this(origin, 0, origin?.Length ?? 0)
		{
		}

		public Substring(string origin, int startIndex, int length)
		{
			Origin = origin;
			StartIndex = startIndex;
			Length = length;
		}

		public string Origin { get; }
		public int StartIndex { get; }
		public int Length { get; }

		public bool NullOrWhiteSpace
		{
			get
			{
				if (Origin is null)
					return true;
				for (int i = StartIndex; i < StartIndex + Length; i++)
					if (!char.IsWhiteSpace(Origin[i]))
						return false;
				return true;
			}
		}

		public bool Equals(string other, CompareOptions options, CultureInfo culture = null)
		{
			if (Origin is null || other is null)
				return Origin is null && other is null;
			return (culture ?? CultureInfo.CurrentCulture).CompareInfo.Compare(Origin, StartIndex, Length, other, 0, other.Length, options) == 0;
		}

		public Substring Trim()
		{
			if (Origin is null)
				return this;
			int start = StartIndex, end = StartIndex + Length;
			while (start < end && char.IsWhiteSpace(Origin[start]))
				start++;
			while (end > start && char.IsWhiteSpace(Origin[end - 1]))
				end--;
			return new Substring(Origin, start, end - start);
		}

		public override string ToString() => Origin?.Substring(StartIndex, Length);
	}

	// A source code position, as given by the caller info attributes.
	public struct FileLine
	{
		public FileLine(string file, string member, int line)
		{
			File = file;
			Member = member;
			Line = line;
		}

		public string File { get; }
		public string Member { get; }
		public int Line { get; }

		public override string ToString() => SafeString.InvariantFormat("{0} at {1}:{2}", Member, System.IO.Path.GetFileName(File ?? string.Empty), Line);
	}

	public static class Enum<T> where T : struct, Enum
	{
		public static IEnumerable<T> Values => Enum.GetValues<T>();
		public static IEnumerable<string> Names => Enum.GetNames<T>();
		public static T Parse(string name, bool ignoreCase) => Enum.Parse<T>(name, ignoreCase);
	}

	public struct EnumWrapper<T> where T : struct, Enum
	{
		private readonly T value;

		public EnumWrapper(T value)
		{
			this.value = value;
		}

		public bool IsDefined => Enum.IsDefined(value);
	}

	public interface IDateTimeProvider
	{
		DateTime UtcNow { get; }
	}

	public class DateTimeProvider : IDateTimeProvider
	{
		public DateTime UtcNow => DateTime.UtcNow;
	}
}
