// Stand-in for Android.Runtime: the unhandled-exception event, the enum marker attribute and the JNI entry points (no JNI here: they throw).
using System;

namespace Android.Runtime {

	public static class AndroidEnvironment {

		public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

		// true when a subscriber handled the exception
		internal static bool Raise(Exception exception) {
			var args = new RaiseThrowableEventArgs(exception);
			UnhandledExceptionRaiser?.Invoke(null, args);
			return args.Handled;
		}
	}

	public class RaiseThrowableEventArgs : EventArgs {
		public RaiseThrowableEventArgs(Exception exception) {
			Exception = exception;
		}

		public Exception Exception { get; }
		public bool Handled { get; set; }
	}

	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property | AttributeTargets.Method)]
	public sealed class GeneratedEnumAttribute : Attribute {
	}

	public enum JniHandleOwnership {
		DoNotTransfer = 0,
		TransferLocalRef = 1,
		TransferGlobalRef = 2
	}

	public struct JValue {
		private readonly long value;

		public JValue(int value) {
			this.value = value;
		}
	}

	public static class JNIEnv {
		/// <summary>
		/// Always throws here, as does CallObjectMethod, unlike Xamarin.Android's JNIEnv, which
		/// looks the method up and calls it through JNI.
		/// </summary>
		public static IntPtr GetMethodID(IntPtr kls, string name, string signature) {
			throw new NotSupportedException("No JNI on the stand-in host.");
		}

		public static IntPtr CallObjectMethod(IntPtr jobject, IntPtr jmethod, params JValue[] parms) {
			throw new NotSupportedException("No JNI on the stand-in host.");
		}
	}
}
