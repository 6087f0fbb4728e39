// Stand-in for Android.Widget text views (TextView, EditText, Button), ImageView and Toast.
using System;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Util;
using Android.Views;
using AndroidHost;

namespace Android.Widget {

	public class TextView : View {

		private string text = "";

		public TextView(Context context)
			: base(context) {
		}

		// like Android's setText, every assignment notifies the watchers, synchronously
		public string Text {
			get => text;
			set {
				var before = text;
				text = value ?? "";
				TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, before.Length, text.Length));
			}
		}

		public event EventHandler<TextChangedEventArgs> TextChanged;

		public string Error { get; set; }

		public string Hint { get; set; }

		public InputTypes InputType { get; set; }

		public GravityFlags Gravity { get; set; }

		public float TextSize { get; set; } = 14f;

		public Typeface Typeface { get; set; }

		internal Color? TextColor;

		public void SetTextSize(ComplexUnitType unit, float size) => TextSize = TypedValue.ApplyDimension(unit, size, Context.Resources.DisplayMetrics);

		public void SetTextColor(Color color) => TextColor = color;

		/// <summary>
		/// The style is ignored here, while Android applies it and fakes bold or italic when the
		/// typeface lacks them.
		/// </summary>
		public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = tf;

		/// <summary>
		/// This setter and the next two change nothing here, while Android applies single-line
		/// mode, select-all on focus and a fixed pixel width.
		/// </summary>
		public void SetSingleLine(bool singleLine) {
		}

		public void SetSelectAllOnFocus(bool selectAllOnFocus) {
		}

		public void SetWidth(int pixels) {
		}
	}

	public class EditText : TextView {
		public EditText(Context context)
			: base(context) {
			Focusable = true;
			FocusableInTouchMode = true;
			Clickable = true;
		}
	}

	public class Button : TextView {
		public Button(Context context)
			: base(context) {
			Clickable = true;
		}
	}

	public class ImageView : View {
		public ImageView(Context context)
			: base(context) {
		}

		public Bitmap Bitmap { get; private set; }

		public void SetImageBitmap(Bitmap bm) => Bitmap = bm;
	}

	public class Toast : Java.Lang.Object {

		private Toast(string text, ToastLength duration) {
			Text = text;
			Duration = duration;
		}

		public string Text { get; }

		public ToastLength Duration { get; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text, duration);

		public void Show() => Device.ShowToast(this);
	}

	public enum ToastLength {
		Short = 0,
		Long = 1
	}
}
