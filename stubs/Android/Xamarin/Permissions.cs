// Stand-in for Xamarin.Essentials Permissions, PermissionStatus, Platform and the permission exceptions: requests go to the stand-in host's permission screen.
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidHost;

namespace Xamarin.Essentials {

	public enum PermissionStatus {
		Unknown = 0,
		Denied = 1,
		Disabled = 2,
		Granted = 3,
		Restricted = 4
	}

	public class PermissionException : UnauthorizedAccessException {
		public PermissionException(string message)
			: base(message) {
		}
	}

	public class FeatureNotSupportedException : NotSupportedException {
		public FeatureNotSupportedException(string message)
			: base(message) {
		}
	}

	public class FeatureNotEnabledException : InvalidOperationException {
		public FeatureNotEnabledException(string message)
			: base(message) {
		}
	}

	public static class Permissions {

		public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();

		public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();

		internal static async Task EnsureGrantedAsync<TPermission>() where TPermission : BasePermission, new() {
			if( await RequestAsync<TPermission>() != PermissionStatus.Granted )
				throw new PermissionException($"{typeof(TPermission).Name} permission was not granted: {PermissionStatus.Denied}");
		}

		public abstract class BasePermission {
			public abstract Task<PermissionStatus> CheckStatusAsync();
			public abstract Task<PermissionStatus> RequestAsync();
		}

		public abstract class BasePlatformPermission : BasePermission {

			public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

			private string[] RuntimePermissions => RequiredPermissions.Where(p => p.isRuntime).Select(p => p.androidPermission).ToArray();

			/// <summary>
			/// Unlike Essentials, which throws PermissionException when a required permission is
			/// not declared in the manifest, this stub only asks the host whether each runtime
			/// permission is granted, and an empty list gives Granted.
			/// </summary>
			public override Task<PermissionStatus> CheckStatusAsync()
				=> Task.FromResult(RuntimePermissions.All(Device.IsGranted) ? PermissionStatus.Granted : PermissionStatus.Denied);

			public override async Task<PermissionStatus> RequestAsync() {
				if( await CheckStatusAsync() == PermissionStatus.Granted )
					return PermissionStatus.Granted;
				return await Device.RequestPermissionsAsync(RuntimePermissions) ? PermissionStatus.Granted : PermissionStatus.Denied;
			}
		}

		public class Camera : BasePlatformPermission {
			public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new[] { ("android.permission.CAMERA", true) };
		}

		public class LocationWhenInUse : BasePlatformPermission {
			public override (string androidPermission, bool isRuntime)[] RequiredPermissions
				=> new[] { ("android.permission.ACCESS_COARSE_LOCATION", true), ("android.permission.ACCESS_FINE_LOCATION", true) };
		}

		public class Photos : BasePlatformPermission {
		}
	}

	public static class Platform {

		/// <summary>
		/// Empty in this stub, while Essentials' Init keeps the activity and registers lifecycle
		/// callbacks.
		/// </summary>
		public static void Init(Activity activity, Bundle bundle) {
		}

		// the stand-in answers Essentials' requests itself, so forwarded results need no handling
		public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) {
		}
	}

	public static class MainThread {

		public static bool IsMainThread => Device.IsUiThread;

		public static void BeginInvokeOnMainThread(Action action) {
			if( IsMainThread )
				action();
			else
				Device.Post(action);
		}
	}
}
