// Stand-in for Java.Lang.Object (Mono.Android): the base of every Java-side object; no JNI peer exists here.
using System;
using Android.Runtime;

namespace Java.Lang {

	public class Object : IDisposable {

		public Object() {
		}

		/// <summary>
		/// Always zero, unlike Mono.Android, where a live object has a JNI handle.
		/// </summary>
		public IntPtr Handle => IntPtr.Zero;

		public Class Class => new Class(GetType());

		public bool IsDisposed { get; private set; }

		public static T GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class {
			throw new NotSupportedException("No JNI on the stand-in host.");
		}

		protected virtual void Dispose(bool disposing) {
		}

		public void Dispose() {
			if( IsDisposed )
				return;
			IsDisposed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public sealed class Class : Object {
		internal Class(Type type) {
			Type = type;
		}

		public Type Type { get; }
	}
}
