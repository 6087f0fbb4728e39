// Stand-in for Android.Provider.MediaStore: the content URIs of the media provider.
using Uri = Android.Net.Uri;

namespace Android.Provider {

	public sealed class MediaStore : Java.Lang.Object {

		public sealed class Images {
			public sealed class Media {
				public static Uri ExternalContentUri => Uri.Parse("content://media/external/images/media");
			}
		}

		public sealed class Video {
			public sealed class Media {
				public static Uri ExternalContentUri => Uri.Parse("content://media/external/video/media");
			}
		}

		public sealed class Audio {
			public sealed class Media {
				public static Uri ExternalContentUri => Uri.Parse("content://media/external/audio/media");
			}
		}

		public sealed class Files {
			public static Uri GetContentUri(string volumeName) => Uri.Parse("content://media/" + volumeName + "/file");
		}
	}
}
