// Stand-in for Android.Graphics.Color: an ARGB colour value with the named colours the app uses.
using System;
using System.Globalization;

namespace Android.Graphics {

	public struct Color {

		private readonly uint argb;

		public Color(int argb) {
			this.argb = unchecked((uint)argb);
		}

		public Color(int r, int g, int b, int a) {
			argb = (uint)(((a & 0xFF) << 24) | ((r & 0xFF) << 16) | ((g & 0xFF) << 8) | (b & 0xFF));
		}

		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;

		public int ToArgb() => unchecked((int)argb);

		internal SkiaSharp.SKColor ToSK() => new SkiaSharp.SKColor(argb);

		internal static Color FromSK(SkiaSharp.SKColor c) => new Color(c.Red, c.Green, c.Blue, c.Alpha);

		public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);

		// "#RRGGBB" or "#AARRGGBB"
		public static Color ParseColor(string colorString) {
			// Colour names such as "red" or "gray", which Android also accepts, throw
			// ArgumentException here.
			if( colorString != null && colorString.StartsWith("#", StringComparison.Ordinal) && (colorString.Length == 7 || colorString.Length == 9)
				&& uint.TryParse(colorString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value) )
				return new Color(unchecked((int)(colorString.Length == 7 ? value | 0xFF000000 : value)));
			throw new ArgumentException("Unknown color: " + colorString);
		}

		public static Color Transparent => new Color(0x00FFFFFF);
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Gray => new Color(unchecked((int)0xFF808080));
		public static Color LightGray => new Color(unchecked((int)0xFFD3D3D3));
		public static Color Red => new Color(unchecked((int)0xFFFF0000));
		public static Color Green => new Color(unchecked((int)0xFF008000));
		public static Color LightGreen => new Color(unchecked((int)0xFF90EE90));
		public static Color Yellow => new Color(unchecked((int)0xFFFFFF00));
		public static Color Salmon => new Color(unchecked((int)0xFFFA8072));

		public override string ToString() => $"Color [A={A}, R={R}, G={G}, B={B}]";
	}
}
