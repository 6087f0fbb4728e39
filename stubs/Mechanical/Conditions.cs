// Stand-in for the Mechanical library: Mechanical.Conditions (Ensure.That(..) checks, Store/StoreFileLine on exceptions).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mechanical.Core;

namespace Mechanical.Conditions
{
	// The value under test, its name (if given) and the place of the Ensure.That call.
	public interface IConditionContext<out T>
	{
		T Object { get; }
		string Name { get; }
		string FilePath { get; }
		string MemberName { get; }
		int LineNumber { get; }
	}

	internal sealed class ConditionContext<T> : IConditionContext<T>
	{
		internal ConditionContext(T obj, string name, string filePath, string memberName, int lineNumber)
		{
			Object = obj;
			Name = name;
			FilePath = filePath;
			MemberName = memberName;
			LineNumber = lineNumber;
		}

		public T Object { get; }
		public string Name { get; }
		public string FilePath { get; }
		public string MemberName { get; }
		public int LineNumber { get; }
	}

	// Marks a parameter that must not be null (annotation only).
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.ReturnValue)]
	public sealed class NotNullAttribute : Attribute
	{
	}

	public static class Ensure
	{
		public static IConditionContext<T> That<T>(T obj, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
			=> new ConditionContext<T>(obj, null, filePath, memberName, lineNumber);

		public static IConditionContext<T> That<T>(string name, T obj, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
			=> new ConditionContext<T>(obj, name, filePath, memberName, lineNumber);
	}

	public static class ConditionsExtensions
	{
		private const string FileLineKey = "FileLine";

		// Also here (not only in Mechanical.Core), for files that import Conditions but not Core.
		public static bool NotNullReference(this object obj) => obj is not null;

		#region Store, StoreFileLine

		// Attaches a named value (printed) to the exception and returns the same instance. Never throws.
		public static TException Store<TException>(this TException e, string name, object value, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
			where TException : Exception
		{
			if (e is null)
				return e;
			try
			{
				AddData(e, string.IsNullOrEmpty(name) ? "value" : name, SafeString.DebugPrint(value), unique: false);
				AddFileLine(e, filePath, memberName, lineNumber);
			}
			catch (Exception)
			{
			}
			return e;
		}

		// Records the source position the exception was thrown (or rethrown) at.
		public static TException StoreFileLine<TException>(this TException e, [CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
			where TException : Exception
		{
			if (e is null)
				return e;
			try
			{
				AddFileLine(e, filePath, memberName, lineNumber);
			}
			catch (Exception)
			{
			}
			return e;
		}

		private static void AddFileLine(Exception e, string filePath, string memberName, int lineNumber)
		{
			if (string.IsNullOrEmpty(filePath) && lineNumber == 0)
				return;
			AddData(e, FileLineKey, new FileLine(filePath, memberName, lineNumber).ToString(), unique: true);
		}

		// Keys already in use get a number appended ("name", "name2", ...). With unique, an equal value already stored is not added again.
		private static void AddData(Exception e, string key, string value, bool unique)
		{
			string k = key;
			for (int i = 2; e.Data.Contains(k); i++)
			{
				if (unique && Equals(e.Data[k], value))
					return;
				k = key + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
			}
			e.Data[k] = value;
		}

		#endregion

		#region Conditions

		private static Exception Fail<T>(IConditionContext<T> c, Exception e, string condition)
		{
			e.Store("object", c.Object, c.FilePath, c.MemberName, c.LineNumber);
			if (c.Name != null)
				e.Store("name", c.Name, c.FilePath, c.MemberName, c.LineNumber);
			return e.Store("condition", condition, c.FilePath, c.MemberName, c.LineNumber);
		}

		private static Exception Argument<T>(IConditionContext<T> c, string message, string condition)
			=> Fail(c, new ArgumentException(message, c.Name), condition);

		private static Exception OutOfRange<T>(IConditionContext<T> c, string message, string condition)
			=> Fail(c, new ArgumentOutOfRangeException(c.Name, message), condition);

		public static IConditionContext<T> NotNull<T>(this IConditionContext<T> c)
		{
			if (c.Object is null)
				throw Fail(c, new ArgumentNullException(c.Name, "The value is null!"), nameof(NotNull));
			return c;
		}

		public static IConditionContext<string> NotNullOrEmpty(this IConditionContext<string> c)
		{
			c.NotNull();
			if (c.Object.Length == 0)
				throw Argument(c, "The string is empty!", nameof(NotNullOrEmpty));
			return c;
		}

		public static IConditionContext<string> NotNullOrWhiteSpace(this IConditionContext<string> c)
		{
			c.NotNull();
			if (string.IsNullOrWhiteSpace(c.Object))
				throw Argument(c, "The string is empty or white space!", nameof(NotNullOrWhiteSpace));
			return c;
		}

		public static IConditionContext<T> NotNullOrEmpty<T>(this IConditionContext<T> c) where T : IEnumerable
		{
			c.NotNull();
			if (!c.Object.GetEnumerator().MoveNext())
				throw Argument(c, "The sequence is empty!", nameof(NotNullOrEmpty));
			return c;
		}

		public static IConditionContext<T> NotNullOrSparse<T>(this IConditionContext<T> c) where T : IEnumerable
		{
			c.NotNull();
			if (c.Object.Cast<object>().Any(item => item is null))
				throw Argument(c, "The sequence contains null!", nameof(NotNullOrSparse));
			return c;
		}

		public static IConditionContext<T> NotNullEmptyOrSparse<T>(this IConditionContext<T> c) where T : IEnumerable
			=> c.NotNullOrEmpty().NotNullOrSparse();

		public static IConditionContext<T> Equal<T>(this IConditionContext<T> c, T other)
			=> c.Equal(other, null);

		public static IConditionContext<T> Equal<T>(this IConditionContext<T> c, T other, Func<Exception> createException)
		{
			if (!EqualityComparer<T>.Default.Equals(c.Object, other))
			{
				var e = createException?.Invoke() ?? new ArgumentException("The values are not equal!", c.Name);
				throw Fail(c, e, nameof(Equal)).Store("other", other);
			}
			return c;
		}

		public static IConditionContext<bool> IsTrue(this IConditionContext<bool> c, Func<Exception> createException = null)
		{
			if (!c.Object)
				throw Fail(c, createException?.Invoke() ?? new ArgumentException("The value is false!", c.Name), nameof(IsTrue));
			return c;
		}

		public static IConditionContext<bool> IsFalse(this IConditionContext<bool> c, Func<Exception> createException = null)
		{
			if (c.Object)
				throw Fail(c, createException?.Invoke() ?? new ArgumentException("The value is true!", c.Name), nameof(IsFalse));
			return c;
		}

		public static IConditionContext<T> NonNegative<T>(this IConditionContext<T> c) where T : struct, IComparable<T>
		{
			if (!(c.Object.CompareTo(default(T)) >= 0))
				throw OutOfRange(c, "The value is negative!", nameof(NonNegative));
			return c;
		}

		public static IConditionContext<T> IsPositive<T>(this IConditionContext<T> c) where T : struct, IComparable<T>
		{
			if (!(c.Object.CompareTo(default(T)) > 0))
				throw OutOfRange(c, "The value is not positive!", nameof(IsPositive));
			return c;
		}

		public static IConditionContext<double> NotInfinityOrNaN(this IConditionContext<double> c)
		{
			if (!double.IsFinite(c.Object))
				throw OutOfRange(c, "The value is infinity or NaN!", nameof(NotInfinityOrNaN));
			return c;
		}

		// Both limits are inclusive.
		public static IConditionContext<T> InRange<T>(this IConditionContext<T> c, T min, T max) where T : IComparable<T>
		{
			if (c.Object.CompareTo(min) < 0 || c.Object.CompareTo(max) > 0)
				throw Fail(c, new ArgumentOutOfRangeException(c.Name, "The value is out of range!"), nameof(InRange)).Store("min", min).Store("max", max);
			return c;
		}

		public static IConditionContext<T> GreaterOrEqual<T>(this IConditionContext<T> c, T value) where T : IComparable<T>
		{
			if (!(c.Object.CompareTo(value) >= 0))
				throw Fail(c, new ArgumentOutOfRangeException(c.Name, "The value is too small!"), nameof(GreaterOrEqual)).Store("other", value);
			return c;
		}

		public static IConditionContext<T> LessOrEqual<T>(this IConditionContext<T> c, T value) where T : IComparable<T>
		{
			if (!(c.Object.CompareTo(value) <= 0))
				throw Fail(c, new ArgumentOutOfRangeException(c.Name, "The value is too large!"), nameof(LessOrEqual)).Store("other", value);
			return c;
		}

		public static IConditionContext<T> Less<T>(this IConditionContext<T> c, T value) where T : IComparable<T>
		{
			if (!(c.Object.CompareTo(value) < 0))
				throw Fail(c, new ArgumentOutOfRangeException(c.Name, "The value is too large!"), nameof(Less)).Store("other", value);
			return c;
		}

		// 0 <= index < collection.Count
		public static IConditionContext<int> IsIndex<T>(this IConditionContext<int> c, IReadOnlyCollection<T> collection)
		{
			if (collection is null || c.Object < 0 || c.Object >= collection.Count)
				throw Fail(c, new ArgumentOutOfRangeException(c.Name, "The value is not a valid index!"), nameof(IsIndex)).Store("count", collection?.Count);
			return c;
		}

		public static IConditionContext<T> IsDefined<T>(this IConditionContext<T> c) where T : struct, Enum
		{
			if (!Enum.IsDefined(c.Object))
				throw Argument(c, "The enum value is not defined!", nameof(IsDefined));
			return c;
		}

		// A defined value, or for a [Flags] enum any combination of defined flags.
		public static IConditionContext<T> IsValid<T>(this IConditionContext<T> c) where T : struct, Enum
		{
			bool valid = Enum.IsDefined(c.Object);
			if (!valid && typeof(T).IsDefined(typeof(FlagsAttribute), false))
			{
				ulong all = 0;
				foreach (var v in Enum.GetValues<T>())
					all |= Bits(v);
				valid = (Bits(c.Object) & ~all) == 0;
			}
			if (!valid)
				throw Argument(c, "The enum value is not valid!", nameof(IsValid));
			return c;
		}

		private static ulong Bits(Enum value)
			=> Type.GetTypeCode(Enum.GetUnderlyingType(value.GetType())) == TypeCode.UInt64 ? Convert.ToUInt64(value) : unchecked((ulong)Convert.ToInt64(value));

		public static IConditionContext<T> NotDisposed<T>(this IConditionContext<T> c) where T : IDisposableObject
		{
			c.NotNull();
			if (c.Object.IsDisposed)
				throw Fail(c, new ObjectDisposedException(c.Object.GetType().FullName), nameof(NotDisposed));
			return c;
		}

		#endregion
	}
}
