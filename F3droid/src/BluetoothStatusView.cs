/*
 * Builds a two-row table that shows the state of a Bluetooth session. The top row holds a
 * start/stop button and a colored status line. The bottom row holds a battery label, icon and
 * voltage, which stay hidden until SetBattery is called. The constructor creates every child view,
 * then calls Update_InactiveStart so the view opens in the inactive state. Status and button
 * updates are posted to the owning activity's UI thread, while the battery members change views
 * directly. Button presses are re-raised as the StartStopClick event.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Translation;
using Mechanical.Conditions;
using Mechanical.Core;

namespace F3droid
{
	public class BluetoothStatusView : TableLayout
	{
		/// <summary>
		/// Color pairs for the status line, one background and one foreground per Status value;
		/// UpdateStatus picks the pair, and only the status text view uses them.
		/// </summary>
		internal static readonly Color InactiveBackgroundColor = Color.Transparent;
		internal static readonly Color InactiveForegroundColor = Color.Gray;
		internal static readonly Color WarningBackgroundColor = Color.Yellow;
		internal static readonly Color WarningForegroundColor = Color.Black;
		internal static readonly Color ErrorBackgroundColor = Color.Red;
		internal static readonly Color ErrorForegroundColor = Color.Black;
		internal static readonly Color OKBackgroundColor = Color.Green;
		internal static readonly Color OKForegroundColor = Color.Black;
		private readonly ITranslator translator;
        /// <summary>
        /// Owning activity, used to post updates onto its UI thread and compared with
        /// ZennorioApp.CurrentActivity so status updates are dropped once another activity is in
        /// front.
        /// </summary>
        private readonly Activity activity;
		private readonly Button startStopButton;
		private readonly TextView statusTextView;
		private readonly TextView batteryLabelTextView;
		private readonly TextView batteryIconTextView;
		private readonly TextView batteryVoltageTextView;

		public BluetoothStatusView(Activity context) : base(context)
        {
			// The translator must be assigned before Update_InactiveStart runs at the end of the
			// constructor, since the button and status texts are looked up through it.
			this.translator = AppModel.GeneralSettings.Translator;

            activity = context ?? throw new System.ArgumentNullException(nameof(context));

			// Set up the layout for this TableLayout:
			LayoutParameters = new LinearLayout.LayoutParams(-1, -2);
			(LayoutParameters as LinearLayout.LayoutParams).SetMargins(0, 0, 0, 0);

			// Calculate pixel metadata here:
			int buttonMarginPx = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 20, context.Resources.DisplayMetrics);
			int batteryIconLabelSpacingPx = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 6, context.Resources.DisplayMetrics);
			// Row spacing is stored in pixels: 2 dp converted with the display density, for
			// example 4 px at density 2. It is reused below as the top margin of row 2.
			this.RowSpacing = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 2, context.Resources.DisplayMetrics);

			// Define top and bottom rows to this TableLayout:
			var row1 = new TableRow(context);
			var row2 = new TableRow(context);
			// In Android layout parameters, -1 means match parent and -2 means wrap content, so
			// each row takes the full width and the height of its content.
			row1.LayoutParameters = new TableLayout.LayoutParams(-1, -2);
			(row1.LayoutParameters as TableLayout.LayoutParams).SetMargins(0, 0, 0, 0);
			row2.LayoutParameters = new TableLayout.LayoutParams(-1, -2);
			(row2.LayoutParameters as TableLayout.LayoutParams).SetMargins(0, this.RowSpacing, 0, 0);

			// Define the top row which includes a Start/Stop button as the first cell:
			{
				startStopButton = new Button(context);
				startStopButton.Text = "Start";
				var buttonLayoutParams = new TableRow.LayoutParams(-2, -2);
				buttonLayoutParams.SetMargins((int)TypedValue.ApplyDimension(ComplexUnitType.Dip, 6, context.Resources.DisplayMetrics), 0, 0, 0);
				buttonLayoutParams.SetMargins(0, 0, 0, 0);
				startStopButton.LayoutParameters = buttonLayoutParams;

				startStopButton.Gravity = GravityFlags.Center;
				startStopButton.SetTextSize(ComplexUnitType.Sp, 20);
				SetPadding(context, startStopButton, 14);
				// The click is re-raised with this view as sender and empty args, so subscribers
				// never see the Button itself; PerformStartStopClick goes through the same
				// handler.
				startStopButton.Click += (s, e) => StartStopClick?.Invoke(this, EventArgs.Empty);
                row1.AddView(startStopButton);
			}

			// Continue with the top row defining a status TextView that spans multiple cells and fills the middle:
			{
				statusTextView = new TextView(context);
				statusTextView.Text = "<Status>";
				var textViewLayoutParams = new TableRow.LayoutParams(-1, -2);
				textViewLayoutParams.SetMargins(buttonMarginPx, 0, 0, 0);
				// Spanning two columns lines row 1 up with the three cells of row 2: the button
				// sits over the label, and the status sits over the icon and voltage.
				textViewLayoutParams.Span = 2;
				statusTextView.LayoutParameters = textViewLayoutParams;
				statusTextView.Gravity = GravityFlags.Center;
				statusTextView.SetTextSize(ComplexUnitType.Sp, 20);
				// Single-line mode keeps a long status or error message from growing the height of
				// row 1.
				statusTextView.SetSingleLine(true);
				SetPadding(context, statusTextView, 10);
				row1.AddView(statusTextView);
			}

			// Define the bottom of the StatusView which has the battery label field first:
			{
				batteryLabelTextView = new TextView(context);
                // Height -1 matches the row's height, so with center gravity the 22 sp label lines
                // up vertically with the taller 30 sp icon beside it.
                var batteryLabelLayoutParams = new TableRow.LayoutParams(-2, -1);
				batteryLabelLayoutParams.SetMargins(0, 0, 0, 0);
				batteryLabelTextView.LayoutParameters = batteryLabelLayoutParams;
				batteryLabelTextView.Gravity = GravityFlags.Center;
				batteryLabelTextView.SetTextSize(ComplexUnitType.Sp, 22);
				// All three battery cells start Gone, so they take no space until SetBattery makes
				// them visible.
				batteryLabelTextView.Visibility = ViewStates.Gone;
				SetPadding(context, batteryLabelTextView, 0);
				row2.AddView(batteryLabelTextView);
			}

			// Set up battery icon cell:
			{
				batteryIconTextView = new TextView(context);
				var batteryIconLayoutParams = new TableRow.LayoutParams(-2, -1);
				batteryIconLayoutParams.SetMargins(buttonMarginPx, 0, 0, 0);
				batteryIconTextView.LayoutParameters = batteryIconLayoutParams;
				batteryIconTextView.Gravity = GravityFlags.Center;
				// The icon is a glyph from a font asset rather than an image, so SetBattery only
				// has to change the text and text color.
				batteryIconTextView.Typeface = Typeface.CreateFromAsset(context.Assets, "fonts/fa-solid-900.ttf");
				batteryIconTextView.SetTextSize(ComplexUnitType.Sp, 30);
				batteryIconTextView.Visibility = ViewStates.Gone;
				// A rotation of 270 degrees turns the glyph a quarter turn counter-clockwise.
				batteryIconTextView.Rotation = 270;
				SetPadding(context, batteryIconTextView, 0);
				row2.AddView(batteryIconTextView);
			}

			// Set up voltage text cell:
			{
				batteryVoltageTextView = new TextView(context);
				var batteryVoltageLayoutParams = new TableRow.LayoutParams(-2, -1);
				batteryVoltageLayoutParams.SetMargins(batteryIconLabelSpacingPx, 0, 0, 0);
				batteryVoltageTextView.LayoutParameters = batteryVoltageLayoutParams;
				batteryVoltageTextView.Gravity = GravityFlags.Center | GravityFlags.Left;
				batteryVoltageTextView.SetTextSize(ComplexUnitType.Sp, 22);
				batteryVoltageTextView.Visibility = ViewStates.Gone;
				SetPadding(context, batteryVoltageTextView, 0);
				row2.AddView(batteryVoltageTextView);
			}

			// Add the rows to the table layout:
			this.AddView(row1);
			this.AddView(row2);

			// Stretch the middle column:
			this.SetColumnStretchable(2, true);

			// Modify this StatusView UI to the inactive start state:
			Update_InactiveStart();
		}

		/// <summary>
		/// Only the constructor sets this, and it holds pixels, not dp.
		/// </summary>
		public int RowSpacing { get; private set; }

		/// <summary>
		/// Converts a dp amount to whole pixels for the activity's display and applies it to all
		/// four sides; for example, 14 dp at density 2 gives 28 px, and the int cast drops any
		/// fraction.
		/// </summary>
		private static void SetPadding(Activity context, View view, float paddingInDP)
		{
			int pixels = (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, paddingInDP, context.Resources.DisplayMetrics);
			view.SetPadding(pixels, pixels, pixels, pixels);
		}

		private enum Status { Inactive, Warning, OK, Error }

		public event EventHandler StartStopClick;
        public void PerformStartStopClick() => startStopButton.PerformClick();

		/// <summary>
		/// The current-activity check runs when the posted callback executes, not when it is
		/// queued. An update queued while this activity was in front is still dropped if another
		/// activity has become current by then.
		/// </summary>
		private void UpdateStatus(Status status, string message)
		{
			activity.RunOnUiThread(() =>
			{	
			    if (ZennorioApp.CurrentActivity != activity)
			   	   return;

				// Update the message:
				statusTextView.Text = message;
				
				// Update the color scheme based on the status:
				switch (status)
				{
					case Status.Inactive:
						statusTextView.SetBackgroundColor(InactiveBackgroundColor);
						statusTextView.SetTextColor(InactiveForegroundColor);
						break;
					case Status.Warning:
						statusTextView.SetBackgroundColor(WarningBackgroundColor);
						statusTextView.SetTextColor(WarningForegroundColor);
						break;
					case Status.OK:
						statusTextView.SetBackgroundColor(OKBackgroundColor);
						statusTextView.SetTextColor(OKForegroundColor);
						break;
					case Status.Error:
						statusTextView.SetBackgroundColor(ErrorBackgroundColor);
						statusTextView.SetTextColor(ErrorForegroundColor);
						break;
					default:
					    // This exception is thrown inside the posted callback on the UI thread,
					    // not back to the caller of UpdateStatus.
					    throw new ArgumentException("Undefined status!").Store(nameof(status), status);
				}
			});
		}

		/// <summary>
		/// isStart picks the Start or Stop text key in the Listening section, and isEnabled
		/// controls whether the button accepts presses. It posts to the UI thread like UpdateStatus
		/// but has no current-activity check.
		/// </summary>
		public void UpdateButton(bool isStart, bool isEnabled)
        {
			activity.RunOnUiThread(()=>
			{
				this.startStopButton.Text = translator.GetText("Listening", isStart ? "StartButton" : "StopButton");
				this.startStopButton.Enabled = isEnabled;
			});
		}
		/// <summary>
		/// Returns to the idle state: an enabled button with the start text and a
		/// gray-on-transparent status message.
		/// </summary>
		public void Update_InactiveStart()
		{
			UpdateButton(true, true);
			UpdateStatus(Status.Inactive, translator.GetText("Listening", "InactiveLabel"));
		}
		/// <summary>
		/// Turning on, searching and disconnecting all share the yellow warning colors; only the
		/// translated message differs.
		/// </summary>
		public void UpdateStatus_TurningOn()
		{
			UpdateStatus(Status.Warning, translator.GetText("Listening", "TurningOnLabel"));
		}
		public void UpdateStatus_Searching()
		{
			UpdateStatus(Status.Warning, translator.GetText("Listening", "SearchingLabel"));
		}
		public void UpdateStatus_DataOK()
		{
			UpdateStatus(Status.OK, translator.GetText("Listening", "DataOKLabel"));
		}
		/// <summary>
		/// Unlike the other states, the error text is shown exactly as passed in, without
		/// translation.
		/// </summary>
		public void UpdateStatus_DataError(string message)
		{
			UpdateStatus(Status.Error, message);
		}
		public void UpdateStatus_Disconnecting()
		{
			UpdateStatus(Status.Warning, translator.GetText("Listening", "DisconnectingLabel"));
		}

		/// <summary>
		/// Reads and writes the label view directly, so it must be used from the UI thread; setting
		/// the text does not make the label visible, only SetBattery does.
		/// </summary>
		public string BatteryLabelText
		{
			get
			{
				return this.batteryLabelTextView.Text;
			}
			set
			{
				this.batteryLabelTextView.Text = value; 
			}
		}

		public enum BatteryLevel : int { Low, Medium, High }

		/// <summary>
		/// Maps the level to a glyph and a color, then shows all three battery cells. An undefined
		/// level throws before any view changes. Unlike the status methods, this does not post to
		/// the UI thread, so callers must already be on it.
		/// </summary>
		public void SetBattery(BatteryLevel level, string voltageText)
		{
			string icon;
			switch (level)
			{
				case BatteryLevel.Low:
					icon = "\uF243"; break;
				case BatteryLevel.Medium:
					icon = "\uF242"; break;
				case BatteryLevel.High:
					icon = "\uF240"; break;
				default:
					throw new ArgumentOutOfRangeException(nameof(level));
			}

			Color color;
			switch (level)
			{
				case BatteryLevel.Low:
					color = Color.ParseColor("#FF6347"); break;
				case BatteryLevel.Medium:
					color = Color.ParseColor("#DBAB0F"); break;
				case BatteryLevel.High:
					color = Color.ParseColor("#67C41C"); break;
				default:
					throw new ArgumentOutOfRangeException(nameof(level));
			}

			// Visibility is only ever set to Visible here, so once shown the battery cells stay
			// shown.
			this.batteryLabelTextView.Visibility = ViewStates.Visible;
			this.batteryIconTextView.Visibility = ViewStates.Visible;
			this.batteryVoltageTextView.Visibility = ViewStates.Visible;
			this.batteryIconTextView.Text = icon;
			this.batteryIconTextView.SetTextColor(color);
			this.batteryVoltageTextView.Text = voltageText;
		}
	}
}
