// Stand-in for Android.Graphics.Matrix: a 3x3 affine/perspective matrix handed to SkiaSharp.
using SkiaSharp;

namespace Android.Graphics {

	public class Matrix : Java.Lang.Object {

		internal SKMatrix Value = SKMatrix.Identity;

		public Matrix() {
		}

		public bool PostRotate(float degrees) {
			Value = Value.PostConcat(SKMatrix.CreateRotationDegrees(degrees));
			return true;
		}

		public bool PostScale(float sx, float sy) {
			Value = Value.PostConcat(SKMatrix.CreateScale(sx, sy));
			return true;
		}

		// row-major: scaleX, skewX, transX, skewY, scaleY, transY, persp0, persp1, persp2
		public void SetValues(float[] values) => Value = new SKMatrix(values);
	}
}
