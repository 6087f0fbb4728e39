// Stand-in for Android.App.Application, the attributes the app puts on its components, and small Android.App enums.
using System;
using Android.Content;
using Android.Content.PM;
using Android.Views;
using AndroidHost;

namespace Android.App {

	public class Application : ContextWrapper {

		public Application() {
		}

		public static Context Context => Device.ApplicationContext;

		public virtual void OnCreate() {
		}
	}

	public enum Result {
		Canceled = 0,
		FirstUser = 1,
		Ok = -1
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute {
		public string Label { get; set; }
		public bool MainLauncher { get; set; }
		public string Theme { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
		public SoftInput WindowSoftInputMode { get; set; }
		public ScreenOrientation ScreenOrientation { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute {
		public string Label { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute {
		public string Label { get; set; }
	}
}
