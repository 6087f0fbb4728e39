// Stand-in for Plugin.Media (CrossMedia, IMedia, MediaFile, options): camera and gallery return a copy of the image named by the setting CAMERA_IMAGE (unset = the user cancelled).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;
using AndroidHost;

namespace Plugin.Media {

	public static class CrossMedia {
		public static IMedia Current { get; } = new MediaImplementation();
	}

	internal sealed class MediaImplementation : IMedia {

		/// <summary>
		/// Fixed true here; the plugin checks the device for a camera.
		/// </summary>
		public bool IsCameraAvailable => true;

		public bool IsTakePhotoSupported => true;

		public bool IsPickPhotoSupported => true;

		// into the app's external Pictures folder (or options.Directory in it), named options.Name or IMG_<time>.jpg
		public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default) {
			// CompressionQuality, SaveToAlbum and the token are ignored, so the image is copied
			// unchanged.
			if( !await Device.RequestPermissionsAsync("android.permission.CAMERA") )
				throw new MediaPermissionException("android.permission.CAMERA");
			string folder = Path.Combine(Android.App.Application.Context.GetExternalFilesDir("Pictures").AbsolutePath, options?.Directory ?? string.Empty);
			return Copy("camera", folder, options?.Name ?? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
		}

		/// <summary>
		/// The options and the token are ignored, so no resizing or compression happens, and no
		/// permission is requested.
		/// </summary>
		public Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default)
			=> Task.FromResult(Copy("picker", Android.App.Application.Context.CacheDir.AbsolutePath, null));

		private static MediaFile Copy(string kind, string folder, string name) {
			string source = Settings.Get("CAMERA_IMAGE");
			if( string.IsNullOrEmpty(source) ) {
				Device.Record(kind, "cancelled");
				return null;
			}
			Directory.CreateDirectory(folder);
			string target = Path.Combine(folder, name ?? Path.GetFileName(source));
			File.Copy(source, target, true);
			Device.Record(kind, target);
			return new MediaFile(target);
		}
	}
}

namespace Plugin.Media.Abstractions {

	public interface IMedia {
		bool IsCameraAvailable { get; }
		bool IsTakePhotoSupported { get; }
		bool IsPickPhotoSupported { get; }
		Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options, CancellationToken token = default);
		Task<MediaFile> PickPhotoAsync(PickMediaOptions options = null, CancellationToken token = default);
	}

	public class MediaFile : IDisposable {

		public MediaFile(string path) {
			Path = path;
		}

		public string Path { get; }

		public Stream GetStream() => File.OpenRead(Path);

		public void Dispose() {
		}
	}

	public class StoreMediaOptions {
		public string Directory { get; set; }
		public string Name { get; set; }
	}

	public class StoreCameraMediaOptions : StoreMediaOptions {
		public int CompressionQuality { get; set; } = 100;
		public bool SaveToAlbum { get; set; }
	}

	public class PickMediaOptions {
		public int CompressionQuality { get; set; } = 100;
	}

	public class MediaPermissionException : Exception {
		public MediaPermissionException(params string[] permissions)
			: base("Permission(s) not granted: " + string.Join(", ", permissions)) {
		}
	}
}
