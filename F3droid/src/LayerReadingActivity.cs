/*
 * Shows a live reading screen for the current layer. OnCreate builds a Bluetooth status bar and
 * one table row per sensor, and the start/stop button connects to or disconnects from the device.
 * When a connection opens, an F3DReader is created that writes to a new recording file. Each block
 * it delivers goes to OnDataRead, which adds OK readings to the layer, refreshes the tap counts
 * and deviation labels, plays a sound and stores battery and GPS data. On a normal close the
 * recording file is attached to the layer only if data arrived, and AppModel.StartActivityForState
 * picks the next page.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Widget;
using Android.OS;
using Zennorio.Translation;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.MVVM;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Zennorio.Common;
using Zennorio.F3DModel;
using Zennorio.SerialPort;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.SerialPort.Readers;
using Android.Media;
using Zennorio.Common.Bluetooth;
using Android.Views;

namespace F3droid
{
    /// <summary>
    /// Declaring orientation and screen size changes as handled keeps Android from recreating the
    /// activity on rotation, so the rows and fields set in OnCreate are kept.
    /// </summary>
    [Activity(Label = "ArborSonic 3D: Reading", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class LayerReadingActivity : BluetoothReadingActivityBase<F3DBlock>
    {
        /// <summary>
        /// Set by LoadTranslations; UpdateSensorView and the close handler read it, so it must be
        /// assigned before either runs.
        /// </summary>
        private ITranslator translator;
        /// <summary>
        /// Reset on every new connection and read on a normal close to decide whether the recording
        /// file is added to the layer.
        /// </summary>
        private bool dataReceived = false; // true when at least one data packet has been received
        /// <summary>
        /// Stays null when OnCreate returns early, which OnResume checks before touching views.
        /// </summary>
        private BluetoothStatusView statusView;
        private TableLayout tableLayout;
        /// <summary>
        /// Indexed by sensor in the same order as the GetSensorInfo results; row i shows the label
        /// i + 1.
        /// </summary>
        private SensorRow[] sensorRows;
        private MediaPlayer dingMediaPlayer, errorMediaPlayer;
        /// <summary>
        /// Assigned only when a connection opens; until then OnDataRead adds no readings.
        /// </summary>
        private Layer layer;
        /// <summary>
        /// Holds the file path created for the current connection's reader, attached to the layer
        /// on a normal close.
        /// </summary>
        private string lastRecordingFilePath;

        /// <summary>
        /// Groups the three views of one table row so UpdateSensorView can reach them by sensor
        /// index.
        /// </summary>
        private class SensorRow
        {
            public TableRow TableRow;
            public TextView NameTextView;
            public TextView NumTapsTextView;
            public TextView DeviationTextView;
        }

        /// <summary>
        /// Shared by both the tap-count and deviation columns: red marks a value that fails its
        /// limit, green one that passes.
        /// </summary>
        private static class DeviationColor
        {
            internal static readonly Color Error = Color.Red;
            internal static readonly Color OK = Color.Green;
        }

        /// <summary>
        /// Each sensorInfos entry updates the row at the same index, so the array must not be
        /// longer than sensorRows, which OnCreate sizes from the layer's sensor count.
        /// </summary>
        private void UpdateSensorView(SensorInfo[] sensorInfos, int minGoodRowCount, double relTimeErrorThreshold)
        {
            // Posting the work with RunOnUiThread lets callers update the table without first
            // switching to the UI thread themselves.
            RunOnUiThread(() =>
            {
                // Both labels are fetched once per update rather than once per row.
                string highDeviationText = translator.GetText("Listening", "HighDeviationLabel");
                string lowDeviationText = translator.GetText("Listening", "LowDeviationLabel");
                for (int i = 0; i < sensorInfos.Length; i++)
                {
                    SensorRow sensorRow = sensorRows[i];
                    SensorInfo sensorInfo = sensorInfos[i];
                    sensorRow.NumTapsTextView.Text = sensorInfo.NumTaps.ToString(translator.CurrentLanguage);
                    // A sensor with 3 taps and minGoodRowCount 5 shows "3" in red; at 5 or more
                    // taps it turns green.
                    if (sensorInfo.NumTaps < minGoodRowCount)
                        sensorRow.NumTapsTextView.SetTextColor(DeviationColor.Error);
                    else
                        sensorRow.NumTapsTextView.SetTextColor(DeviationColor.OK);
                    // The threshold is a relative time error passed from the project options; the
                    // label only reports high or low, not the value.
                    if (sensorInfo.HasTooHighDeviation(relTimeErrorThreshold))
                    {
                        sensorRow.DeviationTextView.Text = highDeviationText;
                        sensorRow.DeviationTextView.SetTextColor(DeviationColor.Error);
                    }
                    else
                    {
                        sensorRow.DeviationTextView.Text = lowDeviationText;
                        sensorRow.DeviationTextView.SetTextColor(DeviationColor.OK);
                    }
                }
            });
        }

        /// <summary>
        /// Static and given the activity and view explicitly, so it can be called with any
        /// activity's status view.
        /// </summary>
        internal static void UpdateBatteryStatus(Activity activity, BluetoothStatusView statusView, int chargeInDecivolts)
        {
            double voltage = chargeInDecivolts / 10.0;
            // Falls back to the invariant culture when settings or translator are missing; "0.#"
            // prints 8.6 V for 86 and 8 V for 80.
            string batteryText = string.Format(AppModel.GeneralSettings?.Translator?.CurrentLanguage ?? CultureInfo.InvariantCulture, "{0:0.#} V", voltage);
            BluetoothStatusView.BatteryLevel batteryLevel;
            // Thresholds in decivolts: 86 or more is High, 80 to 85 is Medium, below 80 is Low; 85
            // (8.5 V) is therefore Medium.
            if (chargeInDecivolts > 85) batteryLevel = BluetoothStatusView.BatteryLevel.High;
            else if (chargeInDecivolts >= 80) batteryLevel = BluetoothStatusView.BatteryLevel.Medium;
            else batteryLevel = BluetoothStatusView.BatteryLevel.Low;

            activity.RunOnUiThread(() => statusView.SetBattery(batteryLevel, batteryText));
        }

        /// <summary>
        /// Needs statusView and the layout's views to exist, so it runs only after OnCreate has
        /// built them.
        /// </summary>
        private void LoadTranslations()
        {
            translator = AppModel.GeneralSettings.Translator;
            FindViewById<TextView>(Resource.Id.deviationColumnHeaderTextView).Text = translator.GetText("Listening", "DeviationColumnLabel");
            FindViewById<TextView>(Resource.Id.labelTextView).Text = translator.GetText("Settings", "ShowSensorMappingsButton") + ":";
            statusView.BatteryLabelText = translator.GetText("Listening", "BatteryLabel");
        }

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                // Without a project, name and layer there is nothing to read into, so the app
                // navigates away and no views are created.
                if (AppModel.CurrentProject == null || AppModel.ProjectName == null || AppModel.CurrentLayer == null)
                {
                    AppModel.StartActivityForState();
                    return;
                }
                this.SetContentView(Resource.Layout.layer_reading_main);
                // The players are created once here and released in OnDestroy.
                dingMediaPlayer = MediaPlayer.Create(this, Resource.Raw.Ding);
                errorMediaPlayer = MediaPlayer.Create(this, Resource.Raw.Error);

                statusView = new BluetoothStatusView(this);
                // The same button both starts and stops, depending on the current connection
                // state.
                statusView.StartStopClick += async (s, e) =>
                {
                    try
                    {
                        // The button is updated before the connect or disconnect starts;
                        // OnBluetoothConnectionOpened updates it again once a connection is open.
                        statusView.UpdateButton(false, false);
                        if (!this.IsBluetoothConnected)
                        {
                            statusView.UpdateStatus_TurningOn();
                            await this.StartBluetoothAsync();
                        }
                        else
                        {
                            statusView.UpdateStatus_Disconnecting();
                            this.StopBluetooth();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception thrown from an async event handler has no caller to return
                        // to, so it is handled here.
                        AppCore.HandleException(ex);
                    }
                };
                FindViewById<LinearLayout>(Resource.Id.layerReadingMainLayout).AddView(statusView, 0); // add to beginning of list (where we keep it)

                var channelTextView = FindViewById<TextView>(Resource.Id.labelTextView);
                var mapTextView = FindViewById<TextView>(Resource.Id.sensorMapValueTextView);
                // The sensor mapping row is hidden entirely when the channel mixer text is empty
                // or whitespace.
                string mappings = AppModel.GeneralSettings.ChannelMixer.ToString();
                if (string.IsNullOrWhiteSpace(mappings))
                {
                    channelTextView.Visibility = ViewStates.Gone;
                    mapTextView.Visibility = ViewStates.Gone;
                }
                else
                {
                    channelTextView.Visibility = ViewStates.Visible;
                    mapTextView.Visibility = ViewStates.Visible;
                    mapTextView.Text = mappings;
                }
                LinearLayout.LayoutParams mapParams = new LinearLayout.LayoutParams(
                                                                                 LinearLayout.LayoutParams.MatchParent,
                                                                                 LinearLayout.LayoutParams.WrapContent
                                                                                );
                // Adds a bottom gap of three status-bar row spacings between the mapping text and
                // the table.
                mapParams.SetMargins(0, 0, 0, statusView.RowSpacing * 3);
                mapTextView.LayoutParameters = mapParams;

                tableLayout = FindViewById<TableLayout>(Resource.Id.deviationTableLayout);
                sensorRows = new SensorRow[AppModel.CurrentLayer.SensorCount];
                for (int i = 0; i < sensorRows.Length; i++)
                {
                    SensorRow sensorRow = new SensorRow();
                    sensorRows[i] = sensorRow;

                    sensorRow.TableRow = new TableRow(this);
                    sensorRow.NameTextView = new TextView(this);
                    sensorRow.NameTextView.Typeface = Typeface.DefaultBold;
                    sensorRow.NameTextView.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
                    TableRow.LayoutParams nameParams = new TableRow.LayoutParams(
                                                                                  TableRow.LayoutParams.WrapContent,
                                                                                  TableRow.LayoutParams.WrapContent
                                                                                 );
                    // Converts 20 dp to pixels for the current screen density to space the sensor
                    // number from the next column.
                    nameParams.RightMargin = (int)Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 20, Resources.DisplayMetrics);
                    sensorRow.NameTextView.Text = (i + 1).ToString();
                    sensorRow.TableRow.AddView(sensorRow.NameTextView, nameParams);
                    sensorRow.NumTapsTextView = new TextView(this);
                    sensorRow.NumTapsTextView.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
                    // Zero width with weight 0.5 in each of the two value columns makes them split
                    // the remaining row width equally.
                    sensorRow.NumTapsTextView.SetWidth(0);
                    nameParams = new TableRow.LayoutParams(
                                                            TableRow.LayoutParams.MatchParent,
                                                            TableRow.LayoutParams.WrapContent
                                                           );
                    nameParams.Weight = 0.5f;
                    sensorRow.NumTapsTextView.Text = "0";
                    sensorRow.TableRow.AddView(sensorRow.NumTapsTextView, nameParams);
                    sensorRow.DeviationTextView = new TextView(this);
                    sensorRow.DeviationTextView.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
                    sensorRow.DeviationTextView.SetWidth(0);
                    nameParams = new TableRow.LayoutParams(
                                                            TableRow.LayoutParams.MatchParent,
                                                            TableRow.LayoutParams.WrapContent
                                                           );
                    nameParams.Weight = 0.5f;
                    // Placeholder text until UpdateSensorView sets the deviation label.
                    sensorRow.DeviationTextView.Text = "0";
                    sensorRow.TableRow.AddView(sensorRow.DeviationTextView, nameParams);

                    tableLayout.AddView(sensorRow.TableRow, new TableLayout.LayoutParams(
                                                                TableLayout.LayoutParams.WrapContent,
                                                                TableLayout.LayoutParams.WrapContent
                                                                  ));
                }
                // Must precede UpdateSensorView, which uses the translator assigned here.
                LoadTranslations();

                var options = AppModel.CurrentProject.ProjectOptions;
                // Fills the table from readings already stored in the layer, before any connection
                // is made.
                this.UpdateSensorView(AppModel.CurrentLayer.GetSensorInfo(options.InvalidMeasurementLimit), options.MinGoodRowCount, options.RelTimeErrorThreshold);
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// Translations are re-read from the general settings on every resume, so a translator
        /// changed while paused is picked up.
        /// </summary>
        protected override void OnResume()
        {
            try
            {
                base.OnResume();
                // There are no views to translate when OnCreate returned early.
                if (statusView.NotNullReference())
                    LoadTranslations();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// Bluetooth is stopped before navigating so the connection does not outlive this screen.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                StopBluetooth();
                AppModel.StartActivityForState();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// A project save is started on every pause, including when navigating away.
        /// </summary>
        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                AppModel.BeginSaveProject();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// The media players are released and cleared; the null checks cover an early return from
        /// OnCreate.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                base.OnDestroy();
                if (dingMediaPlayer.NotNullReference()) { dingMediaPlayer.Dispose(); dingMediaPlayer = null; }
                if (errorMediaPlayer.NotNullReference()) { errorMediaPlayer.Dispose(); errorMediaPlayer = null; }
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        protected override void OnBluetoothSearching()
        {
            statusView.UpdateStatus_Searching();
        }

        /// <summary>
        /// Names of the 3D device are accepted, caliper names are explicitly rejected, and any
        /// other name is left undecided for the base class.
        /// </summary>
        protected override BluetoothNameMatch MatchBluetoothDeviceName(string name)
        {
            if (IsArborSonic3DBluetoothName(name))
                return BluetoothNameMatch.Success;
            else if (IsCaliperBluetoothName(name))
                return BluetoothNameMatch.Failure;
            else
                return BluetoothNameMatch.Undefined;
        }

        /// <summary>
        /// Refreshes the table from the layer first, then builds a reader bound to this layer's
        /// sensor count and channel mixer.
        /// </summary>
        protected override ISerialPortReader<F3DBlock> OnBluetoothConnectionOpened(BluetoothReader binaryReader)
        {
            layer = AppModel.CurrentLayer;
            var options = AppModel.CurrentProject.ProjectOptions;
            this.UpdateSensorView(layer.GetSensorInfo(options.InvalidMeasurementLimit), options.MinGoodRowCount, options.RelTimeErrorThreshold);

            // The new recording path is stored in lastRecordingFilePath in the same expression so
            // the close handler can attach that file.
            var reader = new F3DReader(binaryReader,
                AppModel.CurrentLayer.SensorCount,
                AppModel.GeneralSettings.ChannelMixer,
                lastRecordingFilePath = layer.GetNewRecordingFilePath()
                );
            // Cleared so that data from an earlier connection does not cause an empty recording to
            // be added.
            dataReceived = false;

            statusView.UpdateStatus_DataOK();
            statusView.UpdateButton(false, true);
            return reader;
        }

        /// <summary>
        /// Any block, including one with an error status, counts as received data for the close
        /// handler.
        /// </summary>
        protected override void OnDataRead(F3DBlock data)
        {
            dataReceived = true;
            // Only OK blocks become readings; each refreshes the table and plays the ding sound.
            if (data.Status == F3DStatus.OK)
            {
                if (layer.NotNullReference())
                {
                    layer.AddReading(data, false);
                    statusView.UpdateStatus_DataOK();
                    var options = AppModel.CurrentProject.ProjectOptions;
                    this.UpdateSensorView(layer.GetSensorInfo(options.InvalidMeasurementLimit), options.MinGoodRowCount, options.RelTimeErrorThreshold);
                    UI.InvokeAsync(() => dingMediaPlayer.Start());
                }
                Log.Debug("time row (OK): " + data.TimeRow?.ToString());
            }

            // Battery and GPS are taken from metadata whatever the block's status.
            if (data.Metadata != null)
                UpdateBatteryStatus(this, this.statusView, data.Metadata.Value.Battery);

            // The latest GPS position overwrites the project's battery box location; the project
            // null check guards against it being closed meanwhile.
            F3DMetadata.GpsPos? gps = data.Metadata?.GpsPosition;
            if (gps != null)
            {
                var project = AppModel.CurrentProject;
                if (project != null)
                    project.GpsLocation_BatteryBox = new GpsCoordinate(gps.Value.Latitude, gps.Value.Longitude);
            }

            // GoodRecording is neither added as a reading nor reported as an error; every other
            // non-OK status shows its name and plays the error sound.
            if (data.Status != F3DStatus.OK && data.Status != F3DStatus.GoodRecording)
            {
                Log.Warn($"time row ({data.Status}): {data.TimeRow}");
                this.statusView.UpdateStatus_DataError(data.Status.ToString());
                UI.InvokeAsync(() => errorMediaPlayer.Start());
            }
        }

        protected override void OnBluetoothConnectionClosed(BluetoothCloseReason closeReason)
        {
            try
            {
                // Status view updates are skipped when another activity is in front, but the toast
                // is shown either way.
                bool thisIsCurrentActivity = ZennorioApp.CurrentActivity == this;

                switch (closeReason)
                {
                    case BluetoothCloseReason.AdapterNotAvailable:
                        if (thisIsCurrentActivity)
                            this.statusView.Update_InactiveStart();
                        AndroidGUI.ShowLongToast(this.translator.GetText("Listening", "BluetoothAdapterMissingMessage"));
                        break;
                    case BluetoothCloseReason.AdapterError:
                        if (thisIsCurrentActivity)
                            this.statusView.Update_InactiveStart();
                        AndroidGUI.ShowLongToast(this.translator.GetText("Listening", "BluetoothAdapterErrorMessage"));
                        break;
                    case BluetoothCloseReason.PermissionDenied:
                        // Reuses the back-button path, which stops Bluetooth and leaves the
                        // screen, posted to the UI thread.
                        RunOnUiThread(() => OnBackPressed());
                        break;
                    case BluetoothCloseReason.NoDeviceFound:
                        if (thisIsCurrentActivity)
                            this.statusView.Update_InactiveStart();
                        AndroidGUI.ShowLongToast(this.translator.GetText("Listening", "NoBluetoothDevicesMessage"));
                        break;
                    case BluetoothCloseReason.ConnectionFailed:
                    case BluetoothCloseReason.UnknownError:
                        // After a failed connection the message is shown, and navigation is
                        // deferred 3.5 seconds so it can be read.
                        AndroidGUI.ShowLongToast(this.translator.GetText("Listening", "BluetoothConnectionFailedMessage"));
                        // return to record page after 3.5 seconds
                        Task.Delay(3500).ContinueWith(prevTask => UI.InvokeAsync(() => AppModel.StartActivityForState()));
                        break;
                    case BluetoothCloseReason.UnderlyingPortClosed:
                    case BluetoothCloseReason.UserAction:
                        // Only a normal close with at least one received block adds the recording
                        // file to the current layer.
                        if (dataReceived)
                            AppModel.CurrentLayer.AddRecording(lastRecordingFilePath);
                        // This is cleared on every normal close, so a later connection starts
                        // without a recording file.
                        lastRecordingFilePath = null;
                        AppModel.StartActivityForState(); // return to record page
                        break;
                    default:
                        // An unexpected close reason is reported as an exception without leaving
                        // the switch or stopping the activity.
                        AppCore.HandleException(new Exception($"Unknown close reason: {closeReason}!"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Attaches the close reason to the exception so the handler's report shows which
                // case failed.
                ex.Store(nameof(closeReason), closeReason);
                AppCore.HandleException(ex);
            }
        }
    }
}
