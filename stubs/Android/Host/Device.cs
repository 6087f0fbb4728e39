// Stand-in host driver: starts the app on the UI thread, acts as the user and the system, and reads the screen (used by stubs/AndroidDevice and the tests).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace AndroidHost {

	public sealed class DeviceEvent {
		internal DeviceEvent(string kind, string text) {
			Kind = kind;
			Text = text;
		}

		public string Kind { get; }
		public string Text { get; }

		public override string ToString() => $"{Kind}: {Text}";
	}

	public static partial class Device {

		private static readonly List<DeviceEvent> events = new List<DeviceEvent>();
		private static int describedEvents;

		public static void Start(Assembly app) {
			Stop();
			App = app;
			LoadManifest();
			LayoutInflater.Reset(app);
			ui = new UiThread(OnUnhandled);
			Invoke(() => {
				var custom = app.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);
				ApplicationContext = custom == null ? new Application() : (Application)Activator.CreateInstance(custom);
				ApplicationContext.OnCreate();
				var main = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
					?? throw new InvalidOperationException("The app has no [Activity(MainLauncher = true)].");
				StartActivity(ApplicationContext, new Intent(ApplicationContext, main).AddFlags(ActivityFlags.NewTask), null);
			});
		}

		public static void Stop() {
			if( ui == null )
				return;
			// Every dialog is dismissed and every activity and remaining service gets its destroy
			// call before the UI thread ends, whereas on a device a killed process gets no such
			// onDestroy calls.
			try {
				Invoke(() => {
					foreach( var dialog in dialogs.ToList() )
						dialog.Dismiss();
					for( int i = stack.Count - 1; i >= 0; i-- )
						Destroy(stack[i]);
				});
				// what the closing activities posted (a save's service start) runs, and a started service
				// finishes its work and stops itself, before the process ends
				WaitIdle();
				SpinWait.SpinUntil(() => Invoke(() => services.Count == 0), 30000);
				Invoke(() => {
					foreach( var service in services.Values.ToList() )
						service.OnDestroy();
				});
			} finally {
				ui.Stop();
				ui = null;
			}
			lock( stack )
				stack.Clear();
			resultRequests.Clear();
			services.Clear();
			lock( receivers ) {
				receivers.Clear();
				stickyIntents.Clear();
			}
			lock( dialogs )
				dialogs.Clear();
			lock( notifications )
				notifications.Clear();
			screens.Clear();
			lock( granted ) {
				granted.Clear();
				denied.Clear();
			}
			lock( events ) {
				events.Clear();
				describedEvents = 0;
			}
		}

		public static void Invoke(Action action) => Invoke<object>(() => { action(); return null; });

		public static T Invoke<T>(Func<T> func) {
			if( IsUiThread )
				return func();
			if( ui == null )
				throw new InvalidOperationException("The device is not started.");
			T result = default;
			Exception error = null;
			using( var done = new ManualResetEventSlim() ) {
				Post(() => {
					try {
						result = func();
					} catch( Exception e ) {
						error = e;
					} finally {
						done.Set();
					}
				});
				done.Wait();
			}
			if( error != null )
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
			return result;
		}

		// true when the UI queue (and the thread pool) stayed empty for a short while before the timeout
		public static bool WaitIdle(int timeoutMillis = 10000) {
			var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMillis);
			var quietSince = DateTime.MaxValue;
			while( DateTime.UtcNow < deadline ) {
				if( ui == null )
					return true;
				if( ui.IsIdle && ThreadPool.PendingWorkItemCount == 0 ) {
					if( quietSince == DateTime.MaxValue )
						quietSince = DateTime.UtcNow;
					else if( DateTime.UtcNow - quietSince > TimeSpan.FromMilliseconds(150) )
						return true;
				} else {
					quietSince = DateTime.MaxValue;
				}
				Thread.Sleep(10);
			}
			return false;
		}

		public static Activity CurrentActivity {
			get {
				lock( stack )
					return stack.LastOrDefault(a => !a.IsFinishing);
			}
		}

		public static IReadOnlyList<DeviceEvent> Events {
			get {
				lock( events )
					return events.ToList();
			}
		}

		public static void Record(string kind, string text) {
			lock( events )
				events.Add(new DeviceEvent(kind, text));
		}

		// the topmost dialog of the current activity (the dialogs of a stopped activity are hidden with it)
		private static AlertDialog OpenDialog {
			get {
				var activity = CurrentActivity;
				lock( dialogs )
					return dialogs.OfType<AlertDialog>().LastOrDefault(d => !(d.Context is Activity) || d.Context == activity);
			}
		}

		#region user and system actions

		// an id name (as in the layout), an index path ("#0.2" from the content root, "dialog#0" in the open dialog's view)
		public static View Find(string idNameOrIndex) => Invoke(() => {
			var dialogView = OpenDialog?.View;
			var root = CurrentActivity?.ContentRoot;
			if( idNameOrIndex.StartsWith("dialog#", StringComparison.Ordinal) )
				return ByPath(dialogView, idNameOrIndex.Substring(7));
			if( idNameOrIndex.StartsWith("#", StringComparison.Ordinal) )
				return ByPath(root, idNameOrIndex.Substring(1));
			var id = LayoutInflater.IdOf(idNameOrIndex);
			return dialogView?.FindViewById(id) ?? root?.FindViewById(id) ?? throw new ArgumentException("No view " + idNameOrIndex);
		});

		private static View ByPath(View root, string path) {
			var view = root ?? throw new ArgumentException("No view there.");
			foreach( var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries) )
				view = (view as ViewGroup)?.GetChildAt(int.Parse(part)) ?? throw new ArgumentException("No view #" + path);
			return view;
		}

		private static void CheckUsable(View view) {
			var root = view;
			while( root.Parent != null )
				root = root.Parent;
			if( screens.Count > 0 )
				throw new InvalidOperationException("A system screen covers the app.");
			if( OpenDialog is AlertDialog dialog && dialog.View != root )
				throw new InvalidOperationException("A dialog covers the screen.");
			if( !view.IsShown )
				throw new InvalidOperationException("The view is not shown.");
			if( !view.Enabled )
				throw new InvalidOperationException("The view is disabled.");
		}

		/// <summary>
		/// A disabled, hidden or covered view makes the tap throw here, whereas on a device such a
		/// touch simply never reaches the view's click handling.
		/// </summary>
		public static void Tap(View view) => Invoke(() => {
			CheckUsable(view);
			Record("user", "tap " + Name(view));
			view.RequestFocus();
			AsApp(() => view.PerformClick());
		});

		/// <summary>
		/// The whole text is set in one assignment, replacing what the field held, whereas typing
		/// on a device inserts characters at the cursor and keeps the text already there.
		/// </summary>
		public static void Type(View view, string text) => Invoke(() => {
			CheckUsable(view);
			var textView = view as EditText ?? throw new InvalidOperationException("Only an EditText takes typed text.");
			Record("user", $"type {Name(view)} \"{text}\"");
			textView.RequestFocus();
			AsApp(() => textView.Text = text);
		});

		public static void Select(View view, int index) => Invoke(() => {
			CheckUsable(view);
			var adapterView = view as AdapterView ?? throw new InvalidOperationException("Only a spinner or list has items.");
			if( index < 0 || index >= adapterView.Count )
				throw new ArgumentOutOfRangeException(nameof(index), $"The view has {adapterView.Count} items.");
			Record("user", $"select {Name(view)} {index}");
			if( view is AbsSpinner spinner )
				spinner.SetSelection(index);
			else
				AsApp(() => adapterView.PerformItemClick(new TextView(view.Context) { Text = adapterView.ItemText(index) }, index, index));
		});

		// a button by its text or role (positive, negative, neutral), an item by its text or index, cancel, or a value for the dialog's text field or number picker
		public static void AnswerDialog(string answer) => Invoke(() => {
			var dialog = OpenDialog ?? throw new InvalidOperationException("No dialog is open.");
			Record("user", "dialog " + answer);
			var roles = new[] { "positive", "negative", "neutral" };
			for( int i = 0; i < 3; i++ ) {
				if( dialog.ButtonTexts[i] != null && (string.Equals(dialog.ButtonTexts[i], answer, StringComparison.OrdinalIgnoreCase) || answer == roles[i]) ) {
					AsApp(() => dialog.ClickButton(-i - 1));
					return;
				}
			}
			if( dialog.Items != null ) {
				var item = Array.FindIndex(dialog.Items, s => string.Equals(s, answer, StringComparison.OrdinalIgnoreCase));
				if( item < 0 && int.TryParse(answer, out var number) && number >= 0 && number < dialog.Items.Length )
					item = number;
				if( item >= 0 ) {
					AsApp(() => dialog.ClickItem(item));
					return;
				}
			}
			if( answer == "cancel" ) {
				if( !dialog.Cancelable )
					throw new InvalidOperationException("The dialog cannot be cancelled.");
				AsApp(dialog.Cancel);
				return;
			}
			switch( Field(dialog.View) ) {
			case EditText edit:
				AsApp(() => edit.Text = answer);
				return;
			case NumberPicker picker when int.TryParse(answer, out var value):
				picker.Value = value;
				return;
			}
			throw new ArgumentException($"The dialog has no button, item or field for \"{answer}\".");
		});

		// app code run for a user action: what escapes it is unhandled, as on the device
		private static void AsApp(Action appCode) {
			try {
				appCode();
			} catch( Exception e ) {
				OnUnhandled(e);
			}
		}

		private static View Field(View view) {
			if( view is EditText || view is NumberPicker )
				return view;
			return (view as ViewGroup)?.Children.Select(Field).FirstOrDefault(v => v != null);
		}

		// the back key: cancels a cancelable dialog, declines a system screen, or goes to the activity
		public static void Back() => Invoke(() => {
			Record("user", "back");
			var dialog = OpenDialog;
			if( dialog != null ) {
				if( dialog.Cancelable )
					AsApp(dialog.Cancel);
				return;
			}
			var screen = screens.FirstOrDefault();
			if( screen != null ) {
				Answer(screen.Kind == "location" ? "done" : "no");
				return;
			}
			AsApp(() => CurrentActivity?.OnBackPressed());
		});

		// grant / deny a permission request, a folder path (or cancel) for the folder picker, yes / no for Bluetooth, done for location settings
		public static void AnswerSystem(string answer) => Invoke(() => {
			Record("user", "system " + answer);
			Answer(answer);
		});

		public static void SaveBitmap(View view, string pngPath) {
			var bitmap = Invoke(() => (view as ImageView)?.Bitmap) ?? throw new InvalidOperationException("The view shows no bitmap.");
			using( var stream = File.Create(pngPath) )
				bitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, stream);
		}

		public static void Usb(bool connected, bool mtp) {
			var intent = new Intent(ActionUsbState);
			intent.PutExtra("connected", connected);
			intent.PutExtra("configured", connected);
			intent.PutExtra("mtp", connected && mtp);
			Record("system", $"USB {(connected ? "connected" : "disconnected")}{(connected && mtp ? " (MTP)" : "")}");
			lock( receivers )
				stickyIntents[ActionUsbState] = intent;
			Broadcast(intent);
		}

		public static void FireNotification(int index) {
			PendingIntent content;
			lock( notifications ) {
				if( index < 0 || index >= notifications.Count )
					throw new ArgumentOutOfRangeException(nameof(index), $"There are {notifications.Count} notifications.");
				content = notifications[index].Notification.ContentIntent ?? throw new InvalidOperationException("The notification has no content intent.");
			}
			Record("user", "notification " + index);
			content.Send();
		}

		#endregion

		#region screen

		private static string Name(View view) {
			var name = view.Id == -1 ? null : LayoutInflater.IdName(view.Id);
			return name ?? view.GetType().Name;
		}

		public static string Describe() => Invoke(() => {
			var text = new StringBuilder();
			var activity = CurrentActivity;
			text.AppendLine(activity == null ? "Activity: none" : $"Activity: {activity.GetType().Name} \"{activity.GetType().GetCustomAttribute<ActivityAttribute>()?.Label}\" ({activity.State})");
			if( activity?.ContentRoot != null )
				DescribeView(text, activity.ContentRoot, "#", 1);
			var dialog = OpenDialog;
			if( dialog != null ) {
				text.AppendLine($"Dialog: \"{dialog.Title}\"{(dialog.Cancelable ? "" : " (not cancelable)")}");
				if( dialog.Message != null )
					text.AppendLine($"  message: {dialog.Message}");
				for( int i = 0; dialog.Items != null && i < dialog.Items.Length; i++ )
					text.AppendLine($"  item {i}: {dialog.Items[i]}{(dialog.CheckedItems != null ? (dialog.CheckedItems[i] ? " [x]" : " [ ]") : "")}");
				var roles = new[] { "positive", "negative", "neutral" };
				for( int i = 0; i < 3; i++ ) {
					if( dialog.ButtonTexts[i] != null )
						text.AppendLine($"  button {roles[i]}: {dialog.ButtonTexts[i]}");
				}
				if( dialog.View != null )
					DescribeView(text, dialog.View, "dialog#", 1);
			}
			lock( notifications ) {
				for( int i = 0; i < notifications.Count; i++ )
					text.AppendLine($"Notification {i}: {notifications[i].Notification}");
			}
			foreach( var screen in screens )
				text.AppendLine("System screen: " + screen);
			lock( events ) {
				foreach( var e in events.Skip(describedEvents) )
					text.AppendLine("  > " + e);
				describedEvents = events.Count;
			}
			return text.ToString();
		});

		private static void DescribeView(StringBuilder text, View view, string path, int depth) {
			var line = new StringBuilder(new string(' ', depth * 2));
			var name = view.Id == -1 ? null : LayoutInflater.IdName(view.Id);
			line.Append(name ?? path).Append(' ').Append(view.GetType().Name);
			if( view is TextView textView ) {
				line.Append($" \"{textView.Text}\"");
				if( !string.IsNullOrEmpty(textView.Hint) )
					line.Append($" hint=\"{textView.Hint}\"");
				if( textView.Error != null )
					line.Append($" error=\"{textView.Error}\"");
			}
			if( view.Visibility != ViewStates.Visible )
				line.Append(' ').Append(view.Visibility.ToString().ToLowerInvariant());
			if( !view.Enabled )
				line.Append(" disabled");
			if( view.BackgroundColor is Android.Graphics.Color color )
				line.Append(" background=").Append(color);
			if( view is NumberPicker picker )
				line.Append($" value={picker.Value} ({picker.MinValue}..{picker.MaxValue})");
			if( view is ImageView image )
				line.Append(image.Bitmap == null ? " no bitmap" : $" bitmap {image.Bitmap.Width}x{image.Bitmap.Height}");
			if( view is AdapterView adapterView ) {
				var selected = (view as AbsSpinner)?.SelectedItemPosition ?? -1;
				var items = Enumerable.Range(0, adapterView.Count).Select(i => (i == selected ? "*" : "") + adapterView.ItemText(i));
				line.Append(" items=[").Append(string.Join(" | ", items)).Append(']');
			}
			text.AppendLine(line.ToString());
			if( view is ViewGroup group && !(view is NumberPicker) ) {
				for( int i = 0; i < group.ChildCount; i++ )
					DescribeView(text, group.GetChildAt(i), (path.EndsWith("#") ? path : path + ".") + i, depth + 1);
			}
		}

		#endregion
	}
}
