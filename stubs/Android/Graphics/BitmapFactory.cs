// Stand-in for Android.Graphics.BitmapFactory (+Options): decoding through SkiaSharp; EXIF orientation is not applied, as on Android.
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;

namespace Android.Graphics {

	public class BitmapFactory : Java.Lang.Object {

		public static Bitmap DecodeFile(string pathName) => File.Exists(pathName) ? Decode(File.ReadAllBytes(pathName), null) : null;

		public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts) {
			var memory = new MemoryStream();
			stream.CopyTo(memory);
			return Decode(memory.ToArray(), opts);
		}

		public static Task<Bitmap> DecodeStreamAsync(Stream stream) => Task.Run(() => DecodeStream(stream, null, null));

		private static Bitmap Decode(byte[] bytes, Options opts) {
			using var data = SKData.CreateCopy(bytes);
			using var codec = SKCodec.Create(data);
			if( codec == null )
				return null;
			if( opts != null ) {
				opts.OutWidth = codec.Info.Width;
				opts.OutHeight = codec.Info.Height;
				if( opts.InJustDecodeBounds )
					return null;
			}
			var native = SKBitmap.Decode(codec);
			if( native == null )
				return null;
			int sample = Math.Max(1, opts?.InSampleSize ?? 1);
			// Any sample size divides the size here, so 3 turns 300 pixels into 100, where Android
			// rounds it down to a power of two, giving 150.
			if( sample > 1 ) {
				var scaled = native.Resize(new SKImageInfo(Math.Max(1, native.Width / sample), Math.Max(1, native.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None));
				native.Dispose();
				native = scaled;
				opts.OutWidth = native.Width;
				opts.OutHeight = native.Height;
			}
			return new Bitmap(native);
		}

		public class Options : Java.Lang.Object {
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}
	}
}
