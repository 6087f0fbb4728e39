// Stand-in for the Android system side: activity stack, system screens, services, receivers, dialogs, toasts and notifications, run on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace AndroidHost {

	public static partial class Device {

		internal const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
		internal const string ActionLocationSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
		private const string ActionUsbState = "android.hardware.usb.action.USB_STATE";

		private static UiThread ui;
		private static readonly List<Activity> stack = new List<Activity>();
		private static readonly Dictionary<Activity, int> resultRequests = new Dictionary<Activity, int>();
		private static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
		private static readonly List<(Context Context, BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(Context, BroadcastReceiver, IntentFilter)>();
		private static readonly Dictionary<string, Intent> stickyIntents = new Dictionary<string, Intent>();
		private static readonly List<Dialog> dialogs = new List<Dialog>();
		private static readonly List<(int Id, Notification Notification)> notifications = new List<(int, Notification)>();
		private static readonly List<SystemScreen> screens = new List<SystemScreen>();
		private static readonly HashSet<string> granted = new HashSet<string>(), denied = new HashSet<string>();
		private static int startId;

		private sealed class SystemScreen {
			internal string Kind;
			internal Activity Requester;
			internal int? RequestCode;
			internal string[] Permissions;
			internal Action<bool> Done;

			public override string ToString() => Kind == "permission" ? "permission request: " + string.Join(", ", Permissions) : Kind switch {
				"folder" => "folder picker (answer a folder path under the external storage, or cancel)",
				"bluetooth" => "Bluetooth enable request (yes/no)",
				_ => "location settings (done)"
			};
		}

		internal static Assembly App { get; private set; }

		internal static Application ApplicationContext { get; private set; }

		// the app's AndroidManifest.xml when it embeds one under that name
		internal static System.Xml.Linq.XElement Manifest { get; private set; }

		/// <summary>
		/// Without an embedded manifest the package name is made from the assembly name, where on
		/// Android it always comes from the manifest.
		/// </summary>
		internal static string PackageName => (string)Manifest?.Attribute("package") ?? (App == null ? null : "app." + App.GetName().Name.ToLowerInvariant());

		/// <summary>
		/// Without a manifest versionName the version comes from the assembly version, or 1.0.0
		/// when no app is loaded.
		/// </summary>
		internal static string VersionName {
			get {
				var version = App?.GetName().Version ?? new Version(1, 0, 0);
				return (string)Manifest?.Attribute(System.Xml.Linq.XName.Get("versionName", "http://schemas.android.com/apk/res/android"))
					?? $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
			}
		}

		private static void LoadManifest() {
			using( var stream = App.GetManifestResourceStream("AndroidManifest.xml") )
				Manifest = stream == null ? null : System.Xml.Linq.XDocument.Load(stream).Root;
		}

		internal static bool IsUiThread => ui != null && ui.IsCurrent;

		// once the device is stopped nothing runs any more, as in a finished process
		internal static void Post(Action action) => ui?.Post(action);

		internal static void PostDelayed(Action action, long delayMillis) => ui?.PostDelayed(action, delayMillis);

		private static Activity Top {
			get {
				lock( stack )
					return stack.Count == 0 ? null : stack[stack.Count - 1];
			}
		}

		internal static Java.IO.File AppFolder(string area, string name) {
			var root = area == "data" ? Path.Combine(Settings.DataFolder, "data", PackageName) : Path.Combine(Android.OS.Environment.ExternalRoot, "Android", "data", PackageName);
			var path = Path.Combine(root, name);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		internal static Java.Lang.Object GetSystemService(string name) {
			switch( name ) {
			case Context.NotificationService: return new NotificationManager();
			case Context.InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
			case Context.LocationService: return new Android.Locations.LocationManager();
			// Any other service name gives null here, unlike Android, which also returns managers
			// for names such as the clipboard or connectivity service.
			default: return null;
			}
		}

		private static void OnUnhandled(Exception e) {
			Record("crash", string.Join(System.Environment.NewLine, e.ToString().Split('\n').Take(3)).TrimEnd());
			AndroidEnvironment.Raise(e);
		}

		#region activities

		internal static void StartActivity(Context from, Intent intent, int? requestCode) {
			var requester = from as Activity ?? CurrentActivity;
			if( intent.Component != null ) {
				Post(() => Launch(requester, intent, requestCode));
				return;
			}
			// Only these three implicit actions resolve here; any other implicit intent throws,
			// whereas Android resolves it against every installed activity that declares a
			// matching filter.
			string kind = intent.Action switch {
				Intent.ActionOpenDocumentTree => "folder",
				ActionRequestEnable => "bluetooth",
				ActionLocationSettings => "location",
				_ => throw new ActivityNotFoundException($"No Activity found to handle {intent}")
			};
			Post(() => OpenScreen(new SystemScreen { Kind = kind, Requester = requester, RequestCode = requestCode }));
		}

		private static void Launch(Activity requester, Intent intent, int? requestCode) {
			var type = intent.Component;
			var flags = intent.Flags;
			var singleTop = flags.HasFlag(ActivityFlags.SingleTop) || type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop;
			var prev = Top;
			var cleared = new List<Activity>();
			Activity reuse = null;
			if( flags.HasFlag(ActivityFlags.NewTask) && flags.HasFlag(ActivityFlags.ClearTask) ) {
				cleared.AddRange(stack);
			} else if( flags.HasFlag(ActivityFlags.ClearTop) && stack.FindLastIndex(a => a.GetType() == type) is int index && index >= 0 ) {
				cleared.AddRange(stack.Skip(index + 1));
				if( singleTop )
					reuse = stack[index];
				else
					cleared.Add(stack[index]);
			} else if( singleTop && prev?.GetType() == type ) {
				reuse = prev;
			}
			Record("activity", $"start {type.Name} ({flags})");
			if( prev != null && prev.State == Activity.LifeState.Resumed )
				prev.PerformPause();
			foreach( var activity in cleared ) {
				activity.IsFinishing = true;
				lock( stack )
					stack.Remove(activity);
			}
			if( reuse != null ) {
				reuse.Intent = intent;
				reuse.PerformNewIntent(intent);
				Resume(reuse);
			} else {
				Activity next;
				try {
					next = (Activity)Activator.CreateInstance(type);
				} catch( TargetInvocationException e ) {
					System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
					throw;
				}
				next.Intent = intent;
				lock( stack )
					stack.Add(next);
				if( requestCode is int code && requester != null ) {
					next.Caller = requester;
					resultRequests[next] = code;
				}
				next.PerformCreate();
				next.PerformStart();
				next.PerformResume();
			}
			for( int i = cleared.Count - 1; i >= 0; i-- )
				Destroy(cleared[i]);
			if( prev != null && !cleared.Contains(prev) && prev != reuse && prev.State == Activity.LifeState.Paused )
				prev.PerformStop();
		}

		private static void Resume(Activity activity) {
			if( activity.State == Activity.LifeState.Stopped ) {
				activity.PerformRestart();
				activity.PerformStart();
			}
			if( activity.State != Activity.LifeState.Resumed )
				activity.PerformResume();
		}

		private static void Destroy(Activity activity) {
			if( activity.State == Activity.LifeState.Resumed )
				activity.PerformPause();
			if( activity.State == Activity.LifeState.Paused )
				activity.PerformStop();
			lock( receivers ) {
				foreach( var entry in receivers.Where(r => r.Context == activity).ToList() ) {
					Record("leak", $"{activity.GetType().Name} has leaked IntentReceiver {entry.Receiver.GetType().Name}");
					receivers.Remove(entry);
				}
			}
			List<Dialog> leaked;
			lock( dialogs )
				leaked = dialogs.Where(d => d.Context == activity).ToList();
			foreach( var dialog in leaked ) {
				Record("leak", $"{activity.GetType().Name} has leaked a dialog window");
				dialog.Dismiss();
			}
			activity.PerformDestroy();
			Record("activity", "destroyed " + activity.GetType().Name);
		}

		internal static void Finish(Activity activity) {
			activity.IsFinishing = true;
			Post(() => {
				if( !stack.Contains(activity) )
					return;
				var wasTop = activity == Top;
				if( activity.State == Activity.LifeState.Resumed )
					activity.PerformPause();
				lock( stack )
					stack.Remove(activity);
				var next = Top;
				if( wasTop && next != null ) {
					// The result always arrives with null data here, unlike Android, which also
					// passes the Intent that the finishing activity gave to SetResult.
					if( activity.Caller == next && resultRequests.TryGetValue(activity, out var code) )
						next.PerformActivityResult(code, (Result)activity.ResultCodeForCaller, null);
					if( !next.IsFinishing && !screens.Any(s => s.Requester == next) )
						Resume(next);
				}
				resultRequests.Remove(activity);
				Destroy(activity);
				if( stack.Count == 0 )
					Record("activity", "no activity left: the app is closed");
			});
		}

		internal static void FinishAffinity(Activity activity) {
			lock( stack ) {
				for( int i = stack.Count - 1; i >= 0; i-- )
					Finish(stack[i]);
			}
		}

		#endregion

		#region system screens and permissions

		private static void OpenScreen(SystemScreen screen) {
			var activity = screen.Requester;
			if( activity != null && activity.State == Activity.LifeState.Resumed ) {
				activity.PerformPause();
				if( screen.Kind == "folder" || screen.Kind == "location" )
					activity.PerformStop();
			}
			screens.Add(screen);
			Record("system", "open " + screen);
		}

		private static void CloseScreen(SystemScreen screen, Action deliver) {
			screens.Remove(screen);
			Record("system", "closed " + screen.Kind);
			AsApp(() => {
				deliver();
				var activity = screen.Requester;
				if( activity != null && activity == Top && !activity.IsFinishing && !screens.Any(s => s.Requester == activity) )
					Resume(activity);
			});
		}

		internal static bool IsGranted(string permission) {
			lock( granted )
				return granted.Contains(permission);
		}

		internal static bool WasDenied(string permission) {
			lock( granted )
				return denied.Contains(permission);
		}

		internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode) {
			Post(() => {
				if( permissions.All(IsGranted) ) {
					activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray());
					return;
				}
				OpenScreen(new SystemScreen { Kind = "permission", Requester = activity, RequestCode = requestCode, Permissions = permissions });
			});
		}

		// the permission dialog as other parts of the stand-in ask for it (Xamarin.Essentials, Plugin.Permissions): true when all were granted
		internal static Task<bool> RequestPermissionsAsync(params string[] permissions) {
			if( permissions.All(IsGranted) )
				return Task.FromResult(true);
			var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			Post(() => OpenScreen(new SystemScreen { Kind = "permission", Requester = CurrentActivity, Permissions = permissions, Done = ok => result.TrySetResult(ok) }));
			return result.Task;
		}

		private static void Answer(string answer) {
			var screen = screens.FirstOrDefault() ?? throw new InvalidOperationException("No system screen is open.");
			var yes = answer is "yes" or "grant" or "allow" or "ok" or "done";
			var no = answer is "no" or "deny" or "cancel";
			var activity = screen.Requester;
			switch( screen.Kind ) {
			case "permission":
				if( !yes && !no )
					throw new ArgumentException("Answer grant or deny.");
				// One answer grants or denies every permission of the request together, whereas on
				// Android the user answers each permission of a request separately.
				lock( granted ) {
					foreach( var permission in screen.Permissions ) {
						(yes ? granted : denied).Add(permission);
						(yes ? denied : granted).Remove(permission);
					}
				}
				CloseScreen(screen, () => {
					if( screen.RequestCode is int code )
						activity.OnRequestPermissionsResult(code, screen.Permissions, screen.Permissions.Select(p => yes ? Permission.Granted : Permission.Denied).ToArray());
					screen.Done?.Invoke(yes);
				});
				break;
			case "bluetooth":
				if( !yes && !no )
					throw new ArgumentException("Answer yes or no.");
				if( yes )
					Android.Bluetooth.BluetoothAdapter.DefaultAdapter.Enable();
				CloseScreen(screen, () => DeliverResult(screen, yes ? Result.Ok : Result.Canceled, null));
				break;
			case "folder":
				if( no ) {
					CloseScreen(screen, () => DeliverResult(screen, Result.Canceled, null));
					break;
				}
				var root = Android.OS.Environment.ExternalRoot;
				var folder = Path.GetFullPath(Path.Combine(root, answer.Trim().TrimStart('/', '\\')));
				if( Path.IsPathRooted(answer) && answer.StartsWith(root, StringComparison.Ordinal) )
					folder = Path.GetFullPath(answer);
				if( !folder.StartsWith(root, StringComparison.Ordinal) )
					throw new ArgumentException("The folder must lie in the external storage " + root);
				Directory.CreateDirectory(folder);
				var relative = Path.GetRelativePath(root, folder).Replace('\\', '/');
				var uri = Android.Provider.DocumentsContract.BuildTreeDocumentUri(Android.Provider.DocumentsContract.ExternalStorageAuthority, "primary:" + (relative == "." ? "" : relative));
				var data = new Intent().SetData(uri).AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantPersistableUriPermission | ActivityFlags.GrantPrefixUriPermission);
				CloseScreen(screen, () => DeliverResult(screen, Result.Ok, data));
				break;
			default:
				if( !yes )
					throw new ArgumentException("Answer done.");
				Settings.Set("LOCATION_ON", "1");
				CloseScreen(screen, () => DeliverResult(screen, Result.Canceled, null));
				break;
			}
		}

		private static void DeliverResult(SystemScreen screen, Result result, Intent data) {
			if( screen.RequestCode is int code && screen.Requester != null && !screen.Requester.IsDestroyed )
				screen.Requester.PerformActivityResult(code, result, data);
		}

		#endregion

		#region services and broadcasts

		internal static ComponentName StartService(Intent intent) {
			var type = intent.Component ?? throw new ArgumentException("Service intent must be explicit: " + intent);
			Post(() => {
				if( !services.TryGetValue(type, out var service) ) {
					service = (Service)Activator.CreateInstance(type);
					services[type] = service;
					Record("service", "created " + type.Name);
					service.OnCreate();
				}
				// The start id counts across all services and the flags are always 0, whereas
				// Android keeps a separate start id count for each service.
				service.OnStartCommand(intent, 0, ++startId);
			});
			return new ComponentName(type.FullName);
		}

		internal static void StopService(Service service) {
			Post(() => {
				if( !services.TryGetValue(service.GetType(), out var running) || running != service )
					return;
				services.Remove(service.GetType());
				service.OnDestroy();
				Record("service", "destroyed " + service.GetType().Name);
			});
		}

		internal static void RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter) {
			lock( receivers ) {
				receivers.Add((context, receiver, filter));
				foreach( var action in filter.Actions ) {
					if( stickyIntents.TryGetValue(action, out var sticky) )
						Post(() => Deliver(sticky));
				}
			}
		}

		internal static void UnregisterReceiver(Context context, BroadcastReceiver receiver) {
			lock( receivers ) {
				if( receivers.RemoveAll(r => r.Context == context && r.Receiver == receiver) == 0 )
					throw new ArgumentException("Receiver not registered: " + receiver);
			}
		}

		internal static void Broadcast(Intent intent) => Post(() => Deliver(intent));

		private static void Deliver(Intent intent) {
			List<(Context, BroadcastReceiver, IntentFilter)> targets;
			lock( receivers )
				targets = receivers.Where(r => r.Filter.HasAction(intent.Action)).ToList();
			foreach( var (context, receiver, filter) in targets ) {
				bool still;
				lock( receivers )
					still = receivers.Any(r => r.Receiver == receiver && r.Context == context);
				if( still )
					receiver.OnReceive(context, intent);
			}
		}

		#endregion

		#region dialogs, toasts, notifications

		internal static void ShowDialog(Dialog dialog) {
			lock( dialogs )
				dialogs.Add(dialog);
			Record("dialog", "shown " + ((dialog as AlertDialog)?.Title ?? (dialog as AlertDialog)?.Message));
		}

		internal static void DismissDialog(Dialog dialog) {
			lock( dialogs ) {
				if( dialogs.Remove(dialog) && dialog is AlertDialog alert && alert.View != null )
					alert.View.AttachedToWindow = false;
			}
		}

		internal static void ShowToast(Toast toast) {
			// The toast is only recorded as an event, so it never shows up in Describe's screen
			// text, unlike a device, where it appears on screen for a while.
			Record("toast", toast.Text);
		}

		internal static void Notify(int id, Notification notification) {
			lock( notifications ) {
				notifications.RemoveAll(n => n.Id == id);
				notifications.Add((id, notification));
			}
			Record("notification", $"#{id} {notification}");
		}

		internal static void CancelNotification(int id) {
			lock( notifications ) {
				if( notifications.RemoveAll(n => n.Id == id) > 0 )
					Record("notification", $"#{id} removed");
			}
		}

		#endregion
	}
}
