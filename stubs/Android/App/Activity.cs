// Stand-in for Android.App.Activity and ListActivity: lifecycle, content views, results and permissions run through the stand-in host.
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidHost;

namespace Android.App {

	public class Activity : ContextWrapper {

		internal enum LifeState { New, Created, Started, Resumed, Paused, Stopped, Destroyed }

		internal LifeState State = LifeState.New;
		internal View ContentRoot;
		internal int ResultCodeForCaller = (int)Result.Canceled;
		internal Activity Caller;

		public Activity() {
		}

		public Intent Intent { get; set; }

		public bool IsFinishing { get; internal set; }

		public bool IsDestroyed => State == LifeState.Destroyed;

		public IWindowManager WindowManager => Views.WindowManager.Instance;

		protected virtual void OnCreate(Bundle savedInstanceState) {
		}

		protected virtual void OnStart() {
		}

		protected virtual void OnRestart() {
		}

		protected virtual void OnResume() {
		}

		protected virtual void OnPause() {
		}

		protected virtual void OnStop() {
		}

		protected virtual void OnDestroy() {
		}

		protected virtual void OnNewIntent(Intent intent) {
		}

		public virtual void OnBackPressed() {
			Finish();
		}

		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) {
		}

		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) {
		}

		// called by the host, which cannot reach the protected members otherwise
		internal void PerformCreate() { State = LifeState.Created; OnCreate(null); }
		internal void PerformStart() { State = LifeState.Started; OnStart(); }
		internal void PerformRestart() => OnRestart();
		internal void PerformResume() { State = LifeState.Resumed; OnResume(); }
		internal void PerformPause() { State = LifeState.Paused; OnPause(); }
		internal void PerformStop() { State = LifeState.Stopped; OnStop(); }
		internal void PerformDestroy() {
			State = LifeState.Destroyed;
			OnDestroy();
			if( ContentRoot != null )
				ContentRoot.AttachedToWindow = false;
		}
		internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
		internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

		/// <summary>
		/// This always returns true and has no effect, while Android applies the feature and throws
		/// once content has been set.
		/// </summary>
		public bool RequestWindowFeature(WindowFeatures featureId) {
			return true;
		}

		public void RunOnUiThread(Action action) {
			if( Device.IsUiThread )
				action();
			else
				Device.Post(action);
		}

		public virtual void SetContentView(int layoutResID) {
			SetContentView(LayoutInflater.Inflate(this, layoutResID));
		}

		public virtual void SetContentView(View view) {
			if( ContentRoot != null )
				ContentRoot.AttachedToWindow = false;
			ContentRoot = view;
			view.AttachedToWindow = true;
			OnContentChanged();
		}

		public virtual void OnContentChanged() {
		}

		public View FindViewById(int id) => ContentRoot?.FindViewById(id);

		public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

		public void Finish() => Device.Finish(this);

		public void FinishAffinity() => Device.FinishAffinity(this);

		public void SetResult(Result resultCode) => ResultCodeForCaller = (int)resultCode;

		public void StartActivityForResult(Intent intent, int requestCode) => Device.StartActivity(this, intent, requestCode);

		public void StartActivityForResult(Type activityType, int requestCode) => StartActivityForResult(new Intent(this, activityType), requestCode);

		public void RequestPermissions(string[] permissions, int requestCode) => Device.RequestPermissions(this, permissions, requestCode);

		public virtual bool ShouldShowRequestPermissionRationale(string permission) => Device.WasDenied(permission);
	}

	public class ListActivity : Activity {

		private ListView listView;
		private IListAdapter adapter;

		public ListActivity() {
		}

		public ListView ListView {
			get {
				EnsureList();
				return listView;
			}
		}

		public IListAdapter ListAdapter {
			get => adapter;
			set {
				adapter = value;
				EnsureList();
				listView.Adapter = value;
			}
		}

		public override void OnContentChanged() {
			base.OnContentChanged();
			var list = FindViewById(Android.Resource.Id.List) as ListView;
			if( list == null )
				throw new InvalidOperationException("Your content must have a ListView whose id attribute is 'android.R.id.list'");
			Bind(list);
		}

		private void EnsureList() {
			if( listView == null )
				SetContentView(new ListView(this) { Id = Android.Resource.Id.List });
		}

		private void Bind(ListView list) {
			listView = list;
			if( adapter != null )
				list.Adapter = adapter;
			list.ItemClick += (s, e) => OnListItemClick(list, e.View, e.Position, e.Id);
		}

		protected virtual void OnListItemClick(ListView l, View v, int position, long id) {
		}
	}
}
