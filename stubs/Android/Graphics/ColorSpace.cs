// Stand-in for Android.Graphics.ColorSpace (only named by a using static).
namespace Android.Graphics {

	public abstract class ColorSpace : Java.Lang.Object {
	}
}
