// Stand-in for Android.Graphics.Rect.
namespace Android.Graphics {

	public sealed class Rect : Java.Lang.Object {

		public int Left, Top, Right, Bottom;

		public Rect() {
		}

		public int Width() => Right - Left;

		public int Height() => Bottom - Top;
	}
}
