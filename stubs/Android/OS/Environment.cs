// Stand-in for Android.OS.Environment: external storage is the folder "external" in the device data folder.
using System.IO;

namespace Android.OS {

	public class Environment {

		public const string MediumMounted = "mounted";
		public const string MediumMountedReadOnly = "mounted_ro";

		public static string DirectoryDocuments => "Documents";

		public static string ExternalStorageState => MediumMounted;

		public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(ExternalRoot);

		internal static string ExternalRoot {
			get {
				string path = Path.Combine(AndroidHost.Settings.DataFolder, "external");
				Directory.CreateDirectory(path);
				return path;
			}
		}
	}
}
