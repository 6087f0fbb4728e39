// Stand-in for AndroidX.Core NotificationCompat.Builder and ContextCompat.
using Android.Content;

namespace AndroidX.Core.App {

	public class NotificationCompat : Java.Lang.Object {

		public class Builder : Java.Lang.Object {
			private readonly Android.App.Notification notification = new Android.App.Notification();

			public Builder(Context context, string channelId) {
				notification.ChannelId = channelId;
			}

			public Builder SetContentTitle(string title) { notification.Title = title; return this; }
			public Builder SetContentText(string text) { notification.Text = text; return this; }
			public Builder SetSmallIcon(int icon) { notification.SmallIcon = icon; return this; }
			public Builder SetContentIntent(Android.App.PendingIntent intent) { notification.ContentIntent = intent; return this; }
			public Builder SetOngoing(bool ongoing) { notification.Ongoing = ongoing; return this; }
			/// <summary>
			/// This returns the same Notification on every call, unlike AndroidX, which builds a
			/// new one.
			/// </summary>
			public Android.App.Notification Build() => notification;
		}
	}
}

namespace AndroidX.Core.Content {

	public class ContextCompat : Java.Lang.Object {
		public static void StartForegroundService(Context context, Intent intent) => context.StartForegroundService(intent);
	}
}
