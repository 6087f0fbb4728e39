// Stand-in for Xamarin.Essentials Preferences, AppInfo and DeviceInfo: preferences are kept in the app's data folder; the device is the stand-in phone at the API level of the setting SDK_INT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.OS;

namespace Xamarin.Essentials {

	/// <summary>
	/// Essentials keeps these in Android SharedPreferences, while this stub re-reads a
	/// tab-separated text file of escaped pairs on each Get and rewrites the whole file on each
	/// Set.
	/// </summary>
	public static class Preferences {

		private static readonly object sync = new object();

		private static string StoreFile => Path.Combine(Path.GetDirectoryName(Android.App.Application.Context.FilesDir.AbsolutePath), "shared_prefs", "xamarin.essentials.txt");

		private static Dictionary<string, string> Read()
			=> File.Exists(StoreFile) ? File.ReadAllLines(StoreFile).Select(line => line.Split('\t')).Where(p => p.Length == 2).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1])) : new Dictionary<string, string>();

		public static string Get(string key, string defaultValue) {
			lock( sync )
				return Read().TryGetValue(key, out var value) ? value : defaultValue;
		}

		public static void Set(string key, string value) {
			lock( sync ) {
				var values = Read();
				if( value == null )
					values.Remove(key);
				else
					values[key] = value;
				Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
				File.WriteAllLines(StoreFile, values.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
			}
		}
	}

	public static class AppInfo {
		public static Version Version {
			get {
				var context = Android.App.Application.Context;
				return Version.Parse(context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName);
			}
		}
	}

	public enum DeviceIdiom {
		Unknown = 0,
		Phone = 1,
		Tablet = 2,
		Desktop = 3,
		TV = 4,
		Watch = 5
	}

	public static class DeviceInfo {
		/// <summary>
		/// These are fixed values here, where Essentials reads them from Android's Build, and Idiom
		/// below is likewise always Phone.
		/// </summary>
		public static string Model => "Stand-in phone";
		public static string Manufacturer => "AndroidHost";
		// the Android release of the API level
		public static string VersionString => (int)Build.VERSION.SdkInt switch {
			19 => "4.4", 21 => "5.0", 22 => "5.1", 23 => "6.0", 24 => "7.0", 25 => "7.1", 26 => "8.0", 27 => "8.1", 28 => "9", 32 => "12L",
			int level when level >= 29 => (level - 19).ToString(), int level => "API " + level
		};
		public static DeviceIdiom Idiom => DeviceIdiom.Phone;
	}
}
