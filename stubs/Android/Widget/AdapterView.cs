// Stand-in for Android.Widget adapter views (Spinner, ListView) and ArrayAdapter: items, selection and the item events.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;
using AndroidHost;

namespace Android.Widget {

	public interface IAdapter {
		int Count { get; }
	}

	public interface IListAdapter : IAdapter {
	}

	public interface ISpinnerAdapter : IAdapter {
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter {
		public abstract int Count { get; }

		internal abstract string ItemText(int position);
	}

	public class ArrayAdapter<T> : BaseAdapter {

		private readonly List<T> objects;

		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) {
			// The context and the row layout id go unused here, while Android's ArrayAdapter
			// inflates its rows from that layout.
			this.objects = new List<T>(objects);
		}

		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) {
			this.objects = new List<T>(objects);
		}

		public override int Count => objects.Count;

		public T GetItem(int position) => objects[position];

		internal override string ItemText(int position) => objects[position]?.ToString();

		/// <summary>
		/// Does nothing here, while Android inflates the drop-down rows from this layout.
		/// </summary>
		public void SetDropDownViewResource(int resource) {
		}
	}

	public abstract class AdapterView : ViewGroup {

		public const int InvalidPosition = -1;

		protected AdapterView(Context context)
			: base(context) {
		}

		public event EventHandler<ItemClickEventArgs> ItemClick;

		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		public int Count => RawAdapter?.Count ?? 0;

		internal abstract IAdapter RawAdapter { get; }

		internal string ItemText(int position) => (RawAdapter as BaseAdapter)?.ItemText(position);

		public bool PerformItemClick(View view, int position, long id) {
			if( ItemClick == null )
				return false;
			ItemClick(this, new ItemClickEventArgs(this, view, position, id));
			return true;
		}

		/// <summary>
		/// The view is always null here, while Android passes the view of the selected row.
		/// </summary>
		internal void RaiseItemSelected(int position) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));

		public class ItemClickEventArgs : EventArgs {
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) {
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemSelectedEventArgs : EventArgs {
			public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) {
				Parent = parent;
				View = view;
				Position = position;
				Id = id;
			}

			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}
	}

	public class ListView : AdapterView {

		public ListView(Context context)
			: base(context) {
		}

		public IListAdapter Adapter { get; set; }

		internal override IAdapter RawAdapter => Adapter;
	}

	public abstract class AbsSpinner : AdapterView {

		private ISpinnerAdapter adapter;
		private int notifiedPosition = InvalidPosition;

		protected AbsSpinner(Context context)
			: base(context) {
		}

		public ISpinnerAdapter Adapter {
			get => adapter;
			set {
				adapter = value;
				notifiedPosition = InvalidPosition;
				SelectedItemPosition = (value?.Count ?? 0) > 0 ? 0 : InvalidPosition;
				ScheduleSelectionNotice();
			}
		}

		internal override IAdapter RawAdapter => adapter;

		public int SelectedItemPosition { get; private set; } = InvalidPosition;

		public void SetSelection(int position) {
			if( position < 0 || position >= Count )
				return;
			SelectedItemPosition = position;
			ScheduleSelectionNotice();
		}

		// as on Android, ItemSelected follows a changed selection later from the message queue, also for the first one
		private void ScheduleSelectionNotice() {
			Device.Post(() => {
				if( SelectedItemPosition == notifiedPosition || SelectedItemPosition == InvalidPosition )
					return;
				notifiedPosition = SelectedItemPosition;
				RaiseItemSelected(notifiedPosition);
			});
		}
	}

	public class Spinner : AbsSpinner {
		public Spinner(Context context)
			: base(context) {
		}

		public string Prompt { get; set; }
	}
}
