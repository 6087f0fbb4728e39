// Stand-in for Android.Widget layouts: LinearLayout, TableLayout, TableRow, FrameLayout, ScrollView and NumberPicker.
using Android.Content;
using Android.Views;

namespace Android.Widget {

	public enum Orientation {
		Horizontal = 0,
		Vertical = 1
	}

	public class FrameLayout : ViewGroup {
		public FrameLayout(Context context)
			: base(context) {
		}
	}

	public class ScrollView : FrameLayout {
		public ScrollView(Context context)
			: base(context) {
		}

		/// <summary>
		/// Always returns true and scrolls nothing here, while Android's fullScroll can return
		/// false when nothing moves.
		/// </summary>
		public bool FullScroll(FocusSearchDirection direction) => true;
	}

	public class LinearLayout : ViewGroup {
		public LinearLayout(Context context)
			: base(context) {
		}

		public Orientation Orientation { get; set; }

		public new class LayoutParams : MarginLayoutParams {
			public LayoutParams(int width, int height)
				: base(width, height) {
			}

			public float Weight { get; set; }
		}
	}

	public class TableLayout : LinearLayout {
		public TableLayout(Context context)
			: base(context) {
			Orientation = Orientation.Vertical;
		}

		/// <summary>
		/// Does nothing here, while Android lets that column grow to fill the spare width.
		/// </summary>
		public void SetColumnStretchable(int columnIndex, bool isStretchable) {
		}

		public new class LayoutParams : LinearLayout.LayoutParams {
			public LayoutParams(int w, int h)
				: base(w, h) {
			}
		}
	}

	public class TableRow : LinearLayout {
		public TableRow(Context context)
			: base(context) {
		}

		public new class LayoutParams : LinearLayout.LayoutParams {
			public LayoutParams(int w, int h)
				: base(w, h) {
			}

			public int Span { get; set; } = 1;
			public int Column { get; set; } = -1;
		}
	}

	public class NumberPicker : LinearLayout {
		private int value;

		public NumberPicker(Context context)
			: base(context) {
		}

		public int MinValue { get; set; }

		public int MaxValue { get; set; }

		public bool WrapSelectorWheel { get; set; } = true;

		public int Value {
			get => value;
			set => this.value = System.Math.Max(MinValue, System.Math.Min(MaxValue, value));
		}
	}
}
