// Stand-in for Android notifications (Notification, NotificationChannel, NotificationManager, PendingIntent) and AndroidX NotificationCompat: kept in the host's record.
using System;
using Android.Content;
using AndroidHost;

namespace Android.App {

	public class Notification : Java.Lang.Object {
		internal string Title, Text, ChannelId;
		internal int SmallIcon;
		internal bool Ongoing;
		internal PendingIntent ContentIntent;

		public override string ToString() => $"{Title}: {Text}";
	}

	public class NotificationChannel : Java.Lang.Object {
		public NotificationChannel(string id, string name, NotificationImportance importance) {
			Id = id;
			Name = name;
			Importance = importance;
		}

		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
	}

	public enum NotificationImportance {
		Unspecified = -1000,
		None = 0,
		Min = 1,
		Low = 2,
		Default = 3,
		High = 4,
		Max = 5
	}

	public class NotificationManager : Java.Lang.Object {
		internal NotificationManager() {
		}

		public void CreateNotificationChannel(NotificationChannel channel) => Device.Record("channel", channel.Id + " " + channel.Name);

		public void Notify(int id, Notification notification) => Device.Notify(id, notification);

		public void Cancel(int id) => Device.CancelNotification(id);
	}

	public sealed class PendingIntent : Java.Lang.Object {
		private readonly Context context;

		private PendingIntent(Context context, Intent intent) {
			this.context = context;
			Intent = intent;
		}

		internal Intent Intent { get; }

		/// <summary>
		/// requestCode and flags are ignored, while Android matches existing pending intents by
		/// them, e.g. UpdateCurrent replaces the extras.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) {
			return new PendingIntent(context, intent);
		}

		// started from outside an activity, as the system does for a notification
		public void Send() {
			Intent.AddFlags(ActivityFlags.NewTask);
			Device.StartActivity(context, Intent, null);
		}
	}

	[Flags]
	public enum PendingIntentFlags {
		OneShot = 1073741824,
		NoCreate = 536870912,
		CancelCurrent = 268435456,
		UpdateCurrent = 134217728,
		Immutable = 67108864,
		Mutable = 33554432
	}
}
