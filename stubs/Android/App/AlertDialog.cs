// Stand-in for Android.App.Dialog, AlertDialog and its Builder: a shown dialog is kept by the host until the driver answers it.
using System;
using Android.Content;
using Android.Views;
using AndroidHost;

namespace Android.App {

	public class Dialog : Java.Lang.Object, IDialogInterface {

		internal bool Cancelable = true;
		internal IDialogInterfaceOnCancelListener CancelListener;

		public Dialog(Context context) {
			Context = context;
		}

		public Context Context { get; }

		public bool IsShowing { get; private set; }

		public virtual void Show() {
			IsShowing = true;
			Device.ShowDialog(this);
		}

		public void SetCancelable(bool flag) => Cancelable = flag;

		public void Cancel() {
			if( !IsShowing )
				return;
			Dismiss();
			CancelListener?.OnCancel(this);
		}

		public void Dismiss() {
			if( !IsShowing )
				return;
			IsShowing = false;
			Device.DismissDialog(this);
		}
	}

	public class AlertDialog : Dialog {

		internal string Title, Message;
		internal string[] Items;
		internal bool[] CheckedItems;
		internal View View;
		internal EventHandler<DialogClickEventArgs> ItemHandler;
		internal EventHandler<DialogMultiChoiceClickEventArgs> MultiChoiceHandler;
		internal readonly string[] ButtonTexts = new string[3];
		internal readonly EventHandler<DialogClickEventArgs>[] ButtonHandlers = new EventHandler<DialogClickEventArgs>[3];

		protected AlertDialog(Context context)
			: base(context) {
		}

		public override void Show() {
			if( View != null )
				View.AttachedToWindow = true;
			base.Show();
		}

		// which: -1 positive, -2 negative, -3 neutral (DialogButtonType)
		internal void ClickButton(int which) {
			var handler = ButtonHandlers[-which - 1];
			// Here the dialog is dismissed before the handler runs, so IsShowing is false inside
			// the handler; on Android the handler runs first.
			Dismiss();
			handler?.Invoke(this, new DialogClickEventArgs(which));
		}

		internal void ClickItem(int which) {
			if( CheckedItems != null ) {
				CheckedItems[which] = !CheckedItems[which];
				MultiChoiceHandler?.Invoke(this, new DialogMultiChoiceClickEventArgs(which, CheckedItems[which]));
				return;
			}
			Dismiss();
			ItemHandler?.Invoke(this, new DialogClickEventArgs(which));
		}

		public class Builder : Java.Lang.Object {

			private readonly AlertDialog dialog;

			public Builder(Context context) {
				dialog = new AlertDialog(context);
			}

			public Builder SetTitle(string title) { dialog.Title = title; return this; }

			public Builder SetMessage(string message) { dialog.Message = message; return this; }

			public Builder SetCancelable(bool cancelable) { dialog.Cancelable = cancelable; return this; }

			public Builder SetView(View view) { dialog.View = view; return this; }

			public Builder SetOnCancelListener(IDialogInterfaceOnCancelListener onCancelListener) { dialog.CancelListener = onCancelListener; return this; }

			public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler) {
				dialog.Items = items;
				dialog.ItemHandler = handler;
				return this;
			}

			public Builder SetMultiChoiceItems(string[] items, bool[] checkedItems, EventHandler<DialogMultiChoiceClickEventArgs> handler) {
				dialog.Items = items;
				dialog.CheckedItems = checkedItems ?? new bool[items.Length];
				dialog.MultiChoiceHandler = handler;
				return this;
			}

			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(0, text, handler);

			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(1, text, handler);

			public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(2, text, handler);

			private Builder SetButton(int index, string text, EventHandler<DialogClickEventArgs> handler) {
				dialog.ButtonTexts[index] = text;
				dialog.ButtonHandlers[index] = handler;
				return this;
			}

			/// <summary>
			/// Create returns the same dialog on every call, while Android's builder creates a new
			/// one each time.
			/// </summary>
			public AlertDialog Create() => dialog;

			public AlertDialog Show() {
				dialog.Show();
				return dialog;
			}
		}
	}
}

namespace Android.Content {

	public interface IDialogInterface {
		void Cancel();
		void Dismiss();
	}

	public interface IDialogInterfaceOnCancelListener {
		void OnCancel(IDialogInterface dialog);
	}

	public class DialogClickEventArgs : EventArgs {
		public DialogClickEventArgs(int which) {
			Which = which;
		}

		public int Which { get; }
	}

	public class DialogMultiChoiceClickEventArgs : EventArgs {
		public DialogMultiChoiceClickEventArgs(int which, bool isChecked) {
			Which = which;
			IsChecked = isChecked;
		}

		public int Which { get; }
		public bool IsChecked { get; }
	}
}
