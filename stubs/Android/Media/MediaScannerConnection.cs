// Stand-in for Android.Media.MediaScannerConnection: a scan request is recorded as a host event.
using Android.Content;
using AndroidHost;

namespace Android.Media {

	public class MediaScannerConnection : Java.Lang.Object {

		public interface IOnScanCompletedListener {
			void OnScanCompleted(string path, Android.Net.Uri uri);
		}

		public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback) {
			foreach( string path in paths ) {
				Device.Record("media-scan", path);
				callback?.OnScanCompleted(path, null);
			}
		}
	}
}
