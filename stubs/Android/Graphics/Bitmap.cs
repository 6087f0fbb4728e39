// Stand-in for Android.Graphics.Bitmap (+Config, CompressFormat): a SkiaSharp bitmap.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics {

	public sealed class Bitmap : Java.Lang.Object {

		internal readonly SKBitmap Native;

		internal Bitmap(SKBitmap native) {
			Native = native;
		}

		public int Width => Native.Width;

		public int Height => Native.Height;

		internal static SKSamplingOptions Sampling(bool filter) => filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);

		public static Bitmap CreateBitmap(int width, int height, Config config) {
			var native = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
			native.Erase(SKColors.Transparent);
			return new Bitmap(native);
		}

		// as Android: the transformed source rectangle is moved to the origin of a new bitmap of its bounding size
		public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter) {
			SKMatrix matrix = m?.Value ?? SKMatrix.Identity;
			SKRect bounds = matrix.MapRect(SKRect.Create(0, 0, width, height));
			// Width and height are not checked to be positive, nor the rectangle to lie within the
			// source, where Android throws IllegalArgumentException. An empty result becomes 1 by
			// 1 here.
			var native = new SKBitmap(new SKImageInfo(Math.Max(1, (int)Math.Round(bounds.Width)), Math.Max(1, (int)Math.Round(bounds.Height)), SKColorType.Rgba8888, SKAlphaType.Premul));
			native.Erase(SKColors.Transparent);
			using( var canvas = new SKCanvas(native) )
			using( var image = SKImage.FromBitmap(source.Native) )
			using( var paint = new SKPaint { IsAntialias = filter } ) {
				canvas.Translate(-bounds.Left, -bounds.Top);
				canvas.Concat(matrix);
				canvas.DrawImage(image, SKRect.Create(x, y, width, height), SKRect.Create(0, 0, width, height), Sampling(filter), paint);
			}
			return new Bitmap(native);
		}

		public void SetPixel(int x, int y, Color color) => Native.SetPixel(x, y, color.ToSK());

		public bool Compress(CompressFormat format, int quality, Stream stream) {
			using var image = SKImage.FromBitmap(Native);
			// A quality outside 0 to 100 is passed straight to SkiaSharp, where Android throws
			// IllegalArgumentException.
			using var data = image.Encode(format.Native, quality);
			if( data == null )
				return false;
			data.SaveTo(stream);
			return true;
		}

		public Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream) => Task.Run(() => Compress(format, quality, stream));

		protected override void Dispose(bool disposing) {
			if( disposing )
				Native.Dispose();
		}

		public sealed class Config : Java.Lang.Object {
			private Config() {
			}

			public static Config Argb8888 { get; } = new Config();
		}

		public sealed class CompressFormat : Java.Lang.Object {
			internal readonly SKEncodedImageFormat Native;

			private CompressFormat(SKEncodedImageFormat native) {
				Native = native;
			}

			public static CompressFormat Jpeg { get; } = new CompressFormat(SKEncodedImageFormat.Jpeg);

			public static CompressFormat Png { get; } = new CompressFormat(SKEncodedImageFormat.Png);
		}
	}
}
