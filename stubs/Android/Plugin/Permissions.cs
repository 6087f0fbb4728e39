// Stand-in for Plugin.Permissions.PermissionsImplementation: the stand-in host answers permission requests itself, so forwarded results need no handling.
using Android.Content.PM;

namespace Plugin.Permissions {

	public class PermissionsImplementation {

		public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

		public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) {
		}
	}
}
