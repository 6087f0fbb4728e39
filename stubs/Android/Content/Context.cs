// Stand-in for Android.Content.Context and ContextWrapper: services, receivers and activity starts go to the stand-in host.
using System;
using System.IO;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using AndroidHost;

namespace Android.Content {

	public abstract class Context : Java.Lang.Object {

		public const string InputMethodService = "input_method";
		public const string LocationService = "location";
		public const string NotificationService = "notification";

		private ContentResolver contentResolver;

		public virtual ContentResolver ContentResolver => contentResolver ??= new ContentResolver();

		public virtual AssetManager Assets => AssetManager.Instance;

		public virtual Resources Resources => Resources.Instance;

		public virtual PackageManager PackageManager => PackageManager.Instance;

		public virtual string PackageName => Device.PackageName;

		public virtual Java.IO.File FilesDir => Device.AppFolder("data", "files");

		public virtual Java.IO.File CacheDir => Device.AppFolder("data", "cache");

		public virtual Java.IO.File ExternalCacheDir => Device.AppFolder("external", "cache");

		public virtual Java.IO.File GetExternalFilesDir(string type) => Device.AppFolder("external", type == null ? "files" : Path.Combine("files", type));

		public virtual Permission CheckSelfPermission(string permission) => Device.IsGranted(permission) ? Permission.Granted : Permission.Denied;

		public virtual Java.Lang.Object GetSystemService(string name) => Device.GetSystemService(name);

		public virtual void StartActivity(Intent intent) => Device.StartActivity(this, intent, null);

		public virtual void StartActivity(Type type) => StartActivity(new Intent(this, type));

		public virtual ComponentName StartForegroundService(Intent service) => Device.StartService(service);

		public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) {
			// Always returns null, where Android returns the current sticky broadcast that matches
			// the filter, if there is one.
			Device.RegisterReceiver(this, receiver, filter);
			return null;
		}

		public virtual void UnregisterReceiver(BroadcastReceiver receiver) => Device.UnregisterReceiver(this, receiver);
	}

	public class ContextWrapper : Context {
		public ContextWrapper() {
		}
	}

	public sealed class ComponentName : Java.Lang.Object {
		public ComponentName(string className) {
			ClassName = className;
		}

		public string ClassName { get; }
	}
}
