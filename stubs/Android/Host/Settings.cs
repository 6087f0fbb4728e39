// Stand-in host settings: DROID_* environment variables, overridable by tests.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace AndroidHost {

	public static class Settings {

		private static readonly ConcurrentDictionary<string, string> overrides = new ConcurrentDictionary<string, string>();

		public static string Get(string name, string defaultValue = null) {
			if( overrides.TryGetValue(name, out var value) )
				return value ?? defaultValue;
			return System.Environment.GetEnvironmentVariable("DROID_" + name) ?? defaultValue;
		}

		public static void Set(string name, string value) {
			overrides[name] = value;
		}

		public static string DataFolder {
			get {
				var path = Path.GetFullPath(Get("DATA", Path.Combine(Directory.GetCurrentDirectory(), "device-data")));
				Directory.CreateDirectory(path);
				return path;
			}
		}
	}
}
