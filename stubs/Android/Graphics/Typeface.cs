// Stand-in for Android.Graphics.Typeface and TypefaceStyle: SkiaSharp typefaces; font assets come from the app's embedded Assets/.
using System;
using System.IO;
using Android.Content.Res;
using SkiaSharp;

namespace Android.Graphics {

	public enum TypefaceStyle {
		Normal = 0,
		Bold = 1,
		Italic = 2,
		BoldItalic = 3
	}

	public class Typeface : Java.Lang.Object {

		internal readonly SKTypeface Native;

		private Typeface(SKTypeface native, TypefaceStyle style) {
			Native = native ?? SKTypeface.Default;
			Style = style;
		}

		public TypefaceStyle Style { get; }

		public static Typeface Default { get; } = new Typeface(SKTypeface.Default, TypefaceStyle.Normal);

		public static Typeface DefaultBold { get; } = new Typeface(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), TypefaceStyle.Bold);

		public static Typeface Create(Typeface family, TypefaceStyle style) {
			var skStyle = new SKFontStyle((style & TypefaceStyle.Bold) != 0 ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
				(style & TypefaceStyle.Italic) != 0 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
			return new Typeface(SKTypeface.FromFamilyName((family?.Native ?? SKTypeface.Default).FamilyName, skStyle), style);
		}

		// a font asset that does not load (e.g. a placeholder) falls back to the default typeface
		public static Typeface CreateFromAsset(AssetManager mgr, string path) {
			using var stream = mgr.Open(path);
			var memory = new MemoryStream();
			stream.CopyTo(memory);
			memory.Position = 0;
			return new Typeface(SKTypeface.FromStream(memory), TypefaceStyle.Normal);
		}
	}
}
