// Stand-in for Android.App.Service: the host creates, starts and destroys it on the UI thread.
using System;
using Android.Content;
using Android.OS;
using Android.Runtime;
using AndroidHost;

namespace Android.App {

	public abstract class Service : ContextWrapper {

		internal int ForegroundId;

		protected Service() {
		}

		public virtual void OnCreate() {
		}

		public abstract IBinder OnBind(Intent intent);

		[return: GeneratedEnum]
		public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) {
			return StartCommandResult.Sticky;
		}

		public virtual void OnDestroy() {
		}

		public void StartForeground(int id, Notification notification) {
			ForegroundId = id;
			Device.Notify(id, notification);
		}

		public void StopForeground(bool removeNotification) {
			if( removeNotification && ForegroundId != 0 )
				Device.CancelNotification(ForegroundId);
			ForegroundId = 0;
		}

		public void StopSelf() => Device.StopService(this);
	}

	[Flags]
	public enum StartCommandFlags {
		Redelivery = 1,
		Retry = 2
	}

	public enum StartCommandResult {
		StickyCompatibility = 0,
		Sticky = 1,
		NotSticky = 2,
		RedeliverIntent = 3
	}
}
