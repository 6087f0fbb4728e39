// Stand-in for Android.Util: display metrics of the stand-in screen and unit conversion.
namespace Android.Util {

	public class DisplayMetrics : Java.Lang.Object {
		public int WidthPixels { get; set; } = 1080;
		public int HeightPixels { get; set; } = 1920;
		public float Density { get; set; } = 2.625f;
		public float ScaledDensity { get; set; } = 2.625f;
		public int DensityDpi { get; set; } = 420;
	}

	public enum ComplexUnitType {
		Px = 0,
		Dip = 1,
		Sp = 2,
		Pt = 3,
		In = 4,
		Mm = 5
	}

	public class TypedValue : Java.Lang.Object {
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) {
			switch( unit ) {
			case ComplexUnitType.Dip: return value * metrics.Density;
			case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
			// Pt, In and Mm scale by DensityDpi here, while Android scales them by the metrics'
			// xdpi.
			case ComplexUnitType.Pt: return value * metrics.DensityDpi / 72f;
			case ComplexUnitType.In: return value * metrics.DensityDpi;
			case ComplexUnitType.Mm: return value * metrics.DensityDpi / 25.4f;
			default: return value;
			}
		}
	}
}
