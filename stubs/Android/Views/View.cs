// Stand-in for Android.Views.View and ViewGroup: a view tree that keeps its state and raises the events the driver fires.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Android.Views {

	public class View : Java.Lang.Object {

		internal bool AttachedToWindow;
		internal Color? BackgroundColor;
		private Drawable background;

		public View(Context context) {
			Context = context;
		}

		public Context Context { get; }

		public int Id { get; set; } = -1;

		public ViewGroup Parent { get; internal set; }

		public ViewStates Visibility { get; set; } = ViewStates.Visible;

		public bool Enabled { get; set; } = true;

		public bool Clickable { get; set; }

		public bool Focusable { get; set; }

		public bool FocusableInTouchMode { get; set; }

		public bool IsFocused { get; private set; }

		public float Rotation { get; set; }

		public float ScaleX { get; set; } = 1f;

		public float ScaleY { get; set; } = 1f;

		public ViewGroup.LayoutParams LayoutParameters { get; set; }

		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }

		public void SetPadding(int left, int top, int right, int bottom) {
			PaddingLeft = left;
			PaddingTop = top;
			PaddingRight = right;
			PaddingBottom = bottom;
		}

		public Drawable Background {
			get => background;
			set {
				background = value;
				BackgroundColor = null;
			}
		}

		public virtual void SetBackgroundColor(Color color) {
			// Background reads null after this call here, while on Android it returns a
			// ColorDrawable of the colour.
			background = null;
			BackgroundColor = color;
		}

		// visible here and in every parent, and the top is attached to a window
		public bool IsShown {
			get {
				for( var view = this; ; view = view.Parent ) {
					if( view.Visibility != ViewStates.Visible )
						return false;
					if( view.Parent == null )
						return view.AttachedToWindow;
				}
			}
		}

		private EventHandler click;

		public event EventHandler Click {
			add {
				click += value;
				Clickable = true;
			}
			remove => click -= value;
		}

		public virtual bool PerformClick() {
			if( click == null )
				return false;
			click(this, EventArgs.Empty);
			return true;
		}

		public bool RequestFocus() {
			// Always succeeds here, even for a view that is not focusable or not shown, and leaves
			// any other focused view focused, while Android returns false in those cases and takes
			// focus from the old view.
			IsFocused = true;
			return true;
		}

		public void ClearFocus() => IsFocused = false;

		public View FindViewById(int id) {
			// FindViewById(-1) returns the first view that has no id here, while Android returns
			// null for NO_ID.
			if( Id == id )
				return this;
			if( this is ViewGroup group ) {
				foreach( var child in group.Children ) {
					var found = child.FindViewById(id);
					if( found != null )
						return found;
				}
			}
			return null;
		}

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);
	}

	public abstract class ViewGroup : View {

		internal readonly List<View> Children = new List<View>();

		protected ViewGroup(Context context)
			: base(context) {
		}

		public int ChildCount => Children.Count;

		public View GetChildAt(int index) => index >= 0 && index < Children.Count ? Children[index] : null;

		public void AddView(View child) => AddView(child, -1);

		public void AddView(View child, LayoutParams @params) {
			child.LayoutParameters = @params;
			AddView(child, -1);
		}

		public virtual void AddView(View child, int index) {
			if( child.Parent != null )
				throw new InvalidOperationException("The specified child already has a parent. You must call removeView() on the child's parent first.");
			child.Parent = this;
			if( index < 0 )
				Children.Add(child);
			else
				Children.Insert(index, child);
		}

		public void RemoveView(View view) {
			if( Children.Remove(view) )
				view.Parent = null;
		}

		public void RemoveAllViews() {
			foreach( var child in Children )
				child.Parent = null;
			Children.Clear();
		}

		public class LayoutParams : Java.Lang.Object {
			public const int MatchParent = -1;
			public const int FillParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height) {
				Width = width;
				Height = height;
			}

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams {
			public MarginLayoutParams(int width, int height)
				: base(width, height) {
			}

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }

			public void SetMargins(int left, int top, int right, int bottom) {
				LeftMargin = left;
				TopMargin = top;
				RightMargin = right;
				BottomMargin = bottom;
			}
		}
	}

	public enum ViewStates {
		Visible = 0,
		Invisible = 4,
		Gone = 8
	}

	[Flags]
	public enum GravityFlags {
		NoGravity = 0,
		CenterHorizontal = 1,
		Left = 3,
		Right = 5,
		CenterVertical = 16,
		Center = 17,
		Top = 48,
		Bottom = 80
	}

	[Flags]
	public enum SoftInput {
		StateUnspecified = 0,
		StateHidden = 2,
		StateAlwaysHidden = 3,
		AdjustResize = 16,
		AdjustPan = 32
	}

	public enum WindowFeatures {
		NoTitle = 1
	}

	public enum FocusSearchDirection {
		Up = 33,
		Down = 130
	}

	public class Display : Java.Lang.Object {
		internal Display() {
		}

		public int Width => Content.Res.Resources.Instance.DisplayMetrics.WidthPixels;
		public int Height => Content.Res.Resources.Instance.DisplayMetrics.HeightPixels;
	}

	public interface IWindowManager {
		Display DefaultDisplay { get; }
	}

	internal sealed class WindowManager : Java.Lang.Object, IWindowManager {
		internal static readonly WindowManager Instance = new WindowManager();

		public Display DefaultDisplay { get; } = new Display();
	}
}

namespace Android.Views.InputMethods {

	[Flags]
	public enum ShowFlags {
		Implicit = 1,
		Forced = 2
	}

	[Flags]
	public enum HideSoftInputFlags {
		None = 0,
		ImplicitOnly = 1,
		NotAlways = 2
	}

	// there is no soft keyboard: the driver types into views directly
	public sealed class InputMethodManager : Java.Lang.Object {
		internal InputMethodManager() {
		}

		public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) {
		}
	}
}
