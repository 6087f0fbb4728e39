// Stand-in for Xamarin.Essentials MediaPicker, FileBase and FileResult: the camera and the picker return a copy of the image named by the setting CAMERA_IMAGE (unset = the user cancelled).
using System;
using System.IO;
using System.Threading.Tasks;
using AndroidHost;

namespace Xamarin.Essentials {

	public class FileBase {

		public FileBase(string fullPath) {
			FullPath = fullPath;
			FileName = Path.GetFileName(fullPath);
		}

		public string FullPath { get; }

		public string FileName { get; set; }

		public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
	}

	public class FileResult : FileBase {
		public FileResult(string fullPath)
			: base(fullPath) {
		}
	}

	public class MediaPickerOptions {
		public string Title { get; set; }
	}

	public static class MediaPicker {

		public static async Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) {
			await Permissions.EnsureGrantedAsync<Permissions.Camera>();
			return CopyImage("camera", Guid.NewGuid().ToString("N") + ".jpg");
		}

		public static Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Task.FromResult(CopyImage("picker", null));

		// into the app's cache folder, as Essentials does
		internal static FileResult CopyImage(string kind, string name) {
			string source = Settings.Get("CAMERA_IMAGE");
			if( string.IsNullOrEmpty(source) ) {
				Device.Record(kind, "cancelled");
				return null;
			}
			string target = Path.Combine(Android.App.Application.Context.CacheDir.AbsolutePath, name ?? Path.GetFileName(source));
			File.Copy(source, target, true);
			Device.Record(kind, target);
			return new FileResult(target);
		}
	}
}
