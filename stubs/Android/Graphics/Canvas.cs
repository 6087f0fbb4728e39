// Stand-in for Android.Graphics.Canvas: draws into a Bitmap through SkiaSharp.
using SkiaSharp;

namespace Android.Graphics {

	public class Canvas : Java.Lang.Object {

		private readonly SKCanvas canvas;
		private readonly Bitmap bitmap;

		public Canvas(Bitmap bitmap) {
			this.bitmap = bitmap;
			canvas = new SKCanvas(bitmap.Native);
		}

		public int Width => bitmap.Width;

		public int Height => bitmap.Height;

		public void DrawRect(float left, float top, float right, float bottom, Paint paint) => canvas.DrawRect(SKRect.Create(left, top, right - left, bottom - top), paint.Native);

		public void DrawCircle(float cx, float cy, float radius, Paint paint) => canvas.DrawCircle(cx, cy, radius, paint.Native);

		public void DrawText(string text, float x, float y, Paint paint) => canvas.DrawText(text, x, y, paint.TextAlign.Native, paint.Font, paint.Native);

		// pts holds segments (x0, y0, x1, y1), each drawn as a stroked line whatever the paint style
		public void DrawLines(float[] pts, Paint paint) {
			var points = new SKPoint[pts.Length / 4 * 2];
			for( int i = 0; i < points.Length; i++ )
				points[i] = new SKPoint(pts[2 * i], pts[2 * i + 1]);
			canvas.DrawPoints(SKPointMode.Lines, points, paint.Native);
		}

		public void DrawBitmap(Bitmap bitmap, Matrix matrix, Paint paint) {
			canvas.Save();
			canvas.Concat(matrix.Value);
			using var image = SKImage.FromBitmap(bitmap.Native);
			canvas.DrawImage(image, 0, 0, Bitmap.Sampling(paint?.FilterBitmap ?? false), paint?.Native);
			canvas.Restore();
		}

		protected override void Dispose(bool disposing) {
			if( disposing ) {
				canvas.Flush();
				canvas.Dispose();
			}
		}
	}
}
