// Stand-in for Android.Content.Intent, IntentFilter, BroadcastReceiver and their attributes and flags.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Content {

	public class Intent : Java.Lang.Object {

		public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";

		public Intent() {
		}

		public Intent(string action) {
			Action = action;
		}

		/// <summary>
		/// packageContext is ignored and only the type is kept, where Android builds a
		/// ComponentName from the context's package and the class name.
		/// </summary>
		public Intent(Context packageContext, Type type) {
			Component = type;
		}

		internal Type Component { get; }

		public string Action { get; set; }

		public Android.Net.Uri Data { get; set; }

		public ActivityFlags Flags { get; set; }

		public Bundle Extras { get; private set; }

		public Intent SetAction(string action) {
			Action = action;
			return this;
		}

		public Intent SetData(Android.Net.Uri data) {
			Data = data;
			return this;
		}

		public Intent SetFlags(ActivityFlags flags) {
			Flags = flags;
			return this;
		}

		public Intent AddFlags(ActivityFlags flags) {
			Flags |= flags;
			return this;
		}

		private Intent Put(string name, Java.Lang.Object value) {
			Extras ??= new Bundle();
			Extras.Put(name, value);
			return this;
		}

		public Intent PutExtra(string name, bool value) => Put(name, new Java.Lang.Boolean(value));

		public Intent PutExtra(string name, IParcelable value) => Put(name, (Java.Lang.Object)value);

		public Intent PutExtras(Bundle extras) {
			foreach( var key in extras.KeySet() )
				Put(key, extras.Get(key));
			return this;
		}

		public bool GetBooleanExtra(string name, bool defaultValue) => Extras?.Get(name) is Java.Lang.Boolean b ? b.BooleanValue() : defaultValue;

		public Java.Lang.Object GetParcelableExtra(string name) => Extras?.Get(name);

		public override string ToString() => $"Intent {{ act={Action} cmp={Component?.Name} flg={Flags} }}";
	}

	public class IntentFilter : Java.Lang.Object {

		internal readonly List<string> Actions = new List<string>();

		public IntentFilter() {
		}

		public IntentFilter(string action) {
			Actions.Add(action);
		}

		public void AddAction(string action) => Actions.Add(action);

		public bool HasAction(string action) => Actions.Contains(action);
	}

	public abstract class BroadcastReceiver : Java.Lang.Object {

		protected BroadcastReceiver() {
		}

		public abstract void OnReceive(Context context, Intent intent);
	}

	[Flags]
	public enum ActivityFlags {
		GrantReadUriPermission = 1,
		GrantWriteUriPermission = 2,
		GrantPersistableUriPermission = 64,
		GrantPrefixUriPermission = 128,
		ClearTask = 32768,
		NewTask = 268435456,
		ClearTop = 67108864,
		SingleTop = 536870912,
		NoHistory = 1073741824
	}

	public class ActivityNotFoundException : System.Exception {
		public ActivityNotFoundException(string message)
			: base(message) {
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute {
		public bool Enabled { get; set; }
		public bool Exported { get; set; }
		public string Label { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute {
		public IntentFilterAttribute(string[] actions) {
			Actions = actions;
		}

		public string[] Actions { get; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public int Priority { get; set; }
	}
}
