// Stand-in for Android.OS Build, Bundle, Looper, Handler, IBinder and IParcelable.
using System;
using System.Collections.Generic;
using AndroidHost;

namespace Android.OS {

	public static class Build {

		public static class VERSION {
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)int.Parse(Settings.Get("SDK_INT", "33"));
		}
	}

	public enum BuildVersionCodes {
		Kitkat = 19,
		Lollipop = 21,
		M = 23,
		N = 24,
		O = 26,
		P = 28,
		Q = 29,
		R = 30,
		S = 31,
		Tiramisu = 33
	}

	public sealed class Bundle : Java.Lang.Object {

		private readonly Dictionary<string, Java.Lang.Object> values = new Dictionary<string, Java.Lang.Object>();

		public Bundle() {
		}

		internal void Put(string key, Java.Lang.Object value) => values[key] = value;

		public bool ContainsKey(string key) => values.ContainsKey(key);

		public Java.Lang.Object Get(string key) => values.TryGetValue(key, out var value) ? value : null;

		public ICollection<string> KeySet() => values.Keys;
	}

	public interface IBinder {
	}

	public interface IParcelable {
	}

	public sealed class Looper : Java.Lang.Object {

		private Looper() {
		}

		public static Looper MainLooper { get; } = new Looper();

		// only the UI thread has a looper here
		public static Looper MyLooper() => Device.IsUiThread ? MainLooper : null;
	}

	public class Handler : Java.Lang.Object {

		/// <summary>
		/// Unlike Android, this never throws on a thread without a looper.
		/// </summary>
		public Handler() {
		}

		/// <summary>
		/// The looper argument is ignored.
		/// </summary>
		public Handler(Looper looper) {
		}

		public bool Post(Action action) {
			Device.Post(action);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis) {
			Device.PostDelayed(action, delayMillis);
			return true;
		}
	}
}
