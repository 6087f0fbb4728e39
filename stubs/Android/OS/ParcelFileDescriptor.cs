// Stand-in for Android.OS.ParcelFileDescriptor: an opened document of the stand-in document provider.
namespace Android.OS {

	public class ParcelFileDescriptor : Java.Lang.Object {

		internal ParcelFileDescriptor(string path) {
			FileDescriptor = new Java.IO.FileDescriptor(path);
		}

		public Java.IO.FileDescriptor FileDescriptor { get; }
	}
}
