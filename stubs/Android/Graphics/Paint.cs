// Stand-in for Android.Graphics.Paint (+Align, Style): drawing attributes handed to SkiaSharp.
using System;
using SkiaSharp;

namespace Android.Graphics {

	public class Paint : Java.Lang.Object {

		internal readonly SKPaint Native = new SKPaint { Color = SKColors.Black };
		internal readonly SKFont Font = new SKFont(SKTypeface.Default, 12) { Edging = SKFontEdging.Alias };
		private Typeface typeface = Typeface.Default;

		public Paint() {
		}

		public bool AntiAlias {
			get => Native.IsAntialias;
			set {
				Native.IsAntialias = value;
				Font.Edging = value ? SKFontEdging.Antialias : SKFontEdging.Alias;
			}
		}

		public bool FilterBitmap { get; set; } = true;

		public bool Dither {
			get => Native.IsDither;
			set => Native.IsDither = value;
		}

		public Color Color {
			get => Color.FromSK(Native.Color);
			set => Native.Color = value.ToSK();
		}

		public float StrokeWidth {
			get => Native.StrokeWidth;
			set => Native.StrokeWidth = value;
		}

		public float TextSize {
			get => Font.Size;
			set => Font.Size = value;
		}

		public Align TextAlign { get; set; } = Align.Left;

		public void SetStyle(Style style) => Native.Style = style.Native;

		public Typeface SetTypeface(Typeface typeface) {
			this.typeface = typeface ?? Typeface.Default;
			Font.Typeface = this.typeface.Native;
			return typeface;
		}

		// as Android: the bounds enclosing the glyphs (without the stroke), relative to the origin on the baseline, rounded outwards
		public void GetTextBounds(string text, int start, int end, Rect bounds) {
			Font.MeasureText(text.Substring(start, end - start), out SKRect r);
			bounds.Left = (int)Math.Floor(r.Left);
			bounds.Top = (int)Math.Floor(r.Top);
			bounds.Right = (int)Math.Ceiling(r.Right);
			bounds.Bottom = (int)Math.Ceiling(r.Bottom);
		}

		protected override void Dispose(bool disposing) {
			if( disposing ) {
				Native.Dispose();
				Font.Dispose();
			}
		}

		public sealed class Align : Java.Lang.Object {
			internal readonly SKTextAlign Native;

			private Align(SKTextAlign native) {
				Native = native;
			}

			/// <summary>
			/// Only Left exists here, where Android also has Center and Right.
			/// </summary>
			public static Align Left { get; } = new Align(SKTextAlign.Left);
		}

		public sealed class Style : Java.Lang.Object {
			internal readonly SKPaintStyle Native;

			private Style(SKPaintStyle native) {
				Native = native;
			}

			public static Style Fill { get; } = new Style(SKPaintStyle.Fill);

			/// <summary>
			/// Android also has FillAndStroke, which this stub lacks.
			/// </summary>
			public static Style Stroke { get; } = new Style(SKPaintStyle.Stroke);
		}
	}
}
