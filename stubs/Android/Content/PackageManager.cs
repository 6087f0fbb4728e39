// Stand-in for Android.Content.PM (PackageManager, PackageInfo, Permission, ConfigChanges) and Android.Content.Res (Resources, AssetManager).
using System;
using System.IO;
using System.Reflection;
using Android.Util;
using AndroidHost;

namespace Android.Content.PM {

	public abstract class PackageManager : Java.Lang.Object {

		internal static readonly PackageManager Instance = new HostPackageManager();

		public abstract PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags);

		private sealed class HostPackageManager : PackageManager {
			public override PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) {
				// Any package name gives a PackageInfo and the flags are ignored, where Android
				// throws NameNotFoundException for a package that is not installed.
				return new PackageInfo { PackageName = packageName, VersionName = Device.VersionName };
			}
		}
	}

	public class PackageInfo : Java.Lang.Object {
		public string PackageName { get; set; }
		public string VersionName { get; set; }
	}

	[Flags]
	public enum PackageInfoFlags {
		Activities = 1
	}

	public enum Permission {
		Denied = -1,
		Granted = 0
	}

	[Flags]
	public enum ConfigChanges {
		Orientation = 128,
		KeyboardHidden = 32,
		ScreenSize = 1024
	}

	public enum ScreenOrientation {
		Unspecified = -1,
		Landscape = 0,
		Portrait = 1
	}

	public enum LaunchMode {
		Multiple = 0,
		SingleTop = 1,
		SingleTask = 2,
		SingleInstance = 3
	}
}

namespace Android.Content.Res {

	public class Resources : Java.Lang.Object {

		internal static readonly Resources Instance = new Resources();

		public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();
	}

	// reads the app's assets, embedded as Assets/<relative path>
	public sealed class AssetManager : Java.Lang.Object {

		internal static readonly AssetManager Instance = new AssetManager();

		public Stream Open(string fileName) {
			var stream = Device.App?.GetManifestResourceStream("Assets/" + fileName.Replace('\\', '/'));
			if( stream == null )
				throw new FileNotFoundException(fileName);
			return stream;
		}
	}
}
