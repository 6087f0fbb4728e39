/*
 * Runs a caliper measuring session over Bluetooth for the sensor layout of the current layer.
 * OnCreate builds the list of parameters to measure and picks the starting index. The status
 * view's button starts or stops the link. Once the link is open, the reader returned by
 * OnBluetoothConnectionOpened delivers readings to OnDataRead, which posts each one to the UI
 * thread for OnLengthMeasured. That method stores the length at nextIndex, advances the index,
 * refreshes the list and speaks the next pair. Tapping a row moves nextIndex, pausing starts a
 * project save, and a closed link shows a toast or hands control to StartActivityForState.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Common.Bluetooth;
using Zennorio.F3DModel;
using Zennorio.SerialPort.Readers;
using Zennorio.SerialPort.Caliper;
using Zennorio.Translation;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.MVVM;

namespace F3droid
{
    /// <summary>
    /// Measures the sensor distances of the stick-on layouts with a Bluetooth caliper: the pair to
    /// measure next is spoken, and each measured length goes into that pair's parameter.
    /// </summary>
    [Activity(Label = "F3droid: Caliper", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class CaliperActivity : BluetoothReadingActivityBase<KeyValuePair<TimeSpan, CaliperMeasurement>>
    {
        /// <summary>
        /// Set by LoadTranslations, so it stays null when OnCreate returns early; the close handler
        /// reads it for its toasts.
        /// </summary>
        private ITranslator translator;
        /// <summary>
        /// Inserted above the caliper layout in OnCreate; OnResume treats a null here as a sign
        /// that OnCreate never got this far.
        /// </summary>
        private BluetoothStatusView statusView;
        /// <summary>
        /// Loaded in OnCreate with the current translator and disposed in OnDestroy; every spoken
        /// cue and the error sound go through it.
        /// </summary>
        private Sound.EmbeddedFilesCollection sounds;
        /// <summary>
        /// Its SensorLayout parameters fill the list rows and receive each accepted length.
        /// </summary>
        private Layer layer;
        /// <summary>
        /// Rebuilt by UpdateParameterViews with one row per entry of pairs, in the same order, so a
        /// row position is also a pairs index.
        /// </summary>
        private ListView parameterListView;
        /// <summary>
        /// The parameters a caliper measures: the sensor pairs and the diameters.
        /// </summary>
        private GeometryParametersController.ParameterInfo[] pairs;
        /// <summary>
        /// Index into pairs of the one measured next; pairs.Length when all are measured.
        /// </summary>
        private int nextIndex;

        /// <summary>
        /// Needs statusView and parameterListView to exist already, because it sets the battery
        /// label and rebuilds the list in the current language.
        /// </summary>
        private void LoadTranslations()
        {
            translator = AppModel.GeneralSettings.Translator;
            statusView.BatteryLabelText = translator.GetText("Listening", "BatteryLabel");
            UpdateParameterViews();
        }

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                // Without a project, project name and layer there is no layout to measure.
                if (AppModel.CurrentProject == null || AppModel.ProjectName == null || AppModel.CurrentLayer == null)
                {
                    AppModel.StartActivityForState();
                    return;
                }
                this.SetContentView(Resource.Layout.caliper);
                layer = AppModel.CurrentLayer;
                sounds = Sound.EmbeddedFilesCollection.Load(this, AppModel.GeneralSettings.Translator);

                // The single button toggles: it is updated with both flags false before the start
                // or stop begins, and OnBluetoothConnectionOpened updates it again once the link
                // is up.
                statusView = new BluetoothStatusView(this);
                statusView.StartStopClick += async (s, e) =>
                {
                    // The handler is an async void lambda, so this catch keeps a failed start or
                    // stop from escaping as an unhandled exception.
                    try
                    {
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
                        AppCore.HandleException(ex);
                    }
                };
                // Index 0 places the status view above the views of the caliper layout.
                FindViewById<LinearLayout>(Resource.Id.caliperMainLayout).AddView(statusView, 0);

                // Keeps each parameter that names a sensor pair (DisplaySensor1 not -1), plus D1
                // and D2; e.g. pairs 2-1 and 3-2 with both diameters give four entries. An empty
                // result gives nextIndex 0, which equals pairs.Length, so the done label shows.
                pairs = GeometryParametersController.ParameterInfo.From(layer.SensorLayout)
                    .Where(p => p.DisplaySensor1 != -1 || p.ID == SensorLayout.ParameterNames.D1 || p.ID == SensorLayout.ParameterNames.D2)
                    .ToArray();
                // Starts at the first one not measured yet, or at the first when all are.
                nextIndex = Math.Max(0, Array.FindIndex(pairs, p => layer.SensorLayout.Parameters[p.ID] == 0));

                parameterListView = FindViewById<ListView>(Resource.Id.caliperParameterListView);
                // Tapping a row makes it the one measured next, e.g. to measure it again.
                parameterListView.ItemClick += (s, e) =>
                {
                    try
                    {
                        // No bounds check is needed, because the adapter lists exactly the entries
                        // of pairs.
                        nextIndex = e.Position;
                        UpdateParameterViews();
                        // Speaks the tapped pair at once, the same cue that follows a measurement.
                        sounds.BeginPlay(GetNextSounds());
                    }
                    catch (Exception ex)
                    {
                        AppCore.HandleException(ex);
                    }
                };

                // Runs last because it needs statusView, pairs, nextIndex and parameterListView,
                // which are all set above.
                LoadTranslations();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// Sounds naming the next pair, e.g. "2", "and", "1" for the pair shown as "2 - 1"; none
        /// when all are measured.
        /// </summary>
        private string[] GetNextSounds()
        {
            if (nextIndex >= pairs.Length)
                return new string[0];

            var next = pairs[nextIndex];
            // Diameters have no sensor pair, so the lowercased parameter ID serves as the sound's
            // name.
            if (next.DisplaySensor1 == -1)
                return new[] { next.ID.ToLowerInvariant() };

            // Invariant culture keeps the sound names as plain digits, whatever the UI language
            // is.
            return new[] { next.DisplaySensor1.ToString(CultureInfo.InvariantCulture), "and", next.DisplaySensor2.ToString(CultureInfo.InvariantCulture) };
        }

        private void UpdateParameterViews()
        {
            var language = translator.CurrentLanguage;
            string cm = translator.GetText("Geometry", "CentimeterLabel");
            // Each row is the "> " marker (on the next row only), then the name, the value with at
            // most one decimal in the UI language, and the cm label; e.g. 12.34 shows as 12.3, 12
            // as 12, and an unmeasured 0 as 0.
            parameterListView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1,
                pairs.Select((p, i) => (i == nextIndex ? "> " : "") + p.DisplayName + ": " + layer.SensorLayout.Parameters[p.ID].ToString("0.#", language) + " " + cm).ToArray());

            // NextLabel is a format string that takes the pair's display name; once nextIndex
            // reaches the end, the done label replaces it.
            FindViewById<TextView>(Resource.Id.caliperNextTextView).Text = (nextIndex < pairs.Length)
                ? SafeString.Format(language, translator.GetText("Caliper", "NextLabel"), pairs[nextIndex].DisplayName)
                : translator.GetText("Caliper", "DoneLabel");
        }

        /// <summary>
        /// The length goes into the next pair, in cm; a length that is not positive, or one with no
        /// pair left to measure, only plays the error sound.
        /// </summary>
        private void OnLengthMeasured(CaliperMeasurement measurement)
        {
            // The check is made in millimetres before conversion; a rejected reading leaves
            // nextIndex and the layout unchanged.
            if (nextIndex >= pairs.Length || measurement.LengthInMillimeters <= 0)
            {
                // The raw measurement text goes to the status view, so the rejected value can be
                // seen.
                statusView.UpdateStatus_DataError(measurement.ToString());
                sounds.BeginPlayError();
                return;
            }

            // Validation errors of the layout (e.g. pairs not measured yet) are shown by the
            // geometry screen.
            layer.SensorLayout.SetParameter(pairs[nextIndex].ID, measurement.LengthInMillimeters / 10.0, out _);
            // Advances even past the last entry: with nextIndex equal to pairs.Length, the done
            // label shows and GetNextSounds is empty, so only the ding plays. E.g. 123 mm has just
            // been stored as 12.3 cm.
            nextIndex++;
            statusView.UpdateStatus_DataOK();
            UpdateParameterViews();
            // The ding confirms the stored value before the next pair is named.
            sounds.BeginPlay(new[] { "ding" }.Concat(GetNextSounds()).ToArray());
        }

        protected override void OnResume()
        {
            try
            {
                base.OnResume();
                // statusView is null when OnCreate returned early or threw before creating it;
                // otherwise the labels are reloaded, so a language change made on another screen
                // shows here.
                if (statusView != null)
                    LoadTranslations();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        public override void OnBackPressed()
        {
            try
            {
                // Back returns to the geometry screen, which is the screen of the state while the
                // geometry is edited.
                StopBluetooth();
                AppModel.StartActivityForState();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                // Starts a save on every pause, so lengths measured so far are written out before
                // the screen is left.
                AppModel.BeginSaveProject();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        protected override void OnDestroy()
        {
            try
            {
                base.OnDestroy();
                // sounds is null when OnCreate returned before loading it; it is nulled after
                // disposal.
                if (sounds != null) { sounds.Dispose(); sounds = null; }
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

        protected override BluetoothNameMatch MatchBluetoothDeviceName(string name)
        {
            // Names that IsCaliperBluetoothName rejects are reported as Undefined rather than as a
            // failed match.
            return IsCaliperBluetoothName(name) ? BluetoothNameMatch.Success : BluetoothNameMatch.Undefined;
        }

        protected override ISerialPortReader<KeyValuePair<TimeSpan, CaliperMeasurement>> OnBluetoothConnectionOpened(BluetoothReader binaryReader)
        {
            statusView.UpdateStatus_DataOK();
            statusView.UpdateButton(false, true);
            // Names the first pair to measure as soon as the link is up.
            sounds.BeginPlay(GetNextSounds());
            // Wraps the raw Bluetooth stream in a reader of timestamped measurements, which
            // matches the activity's type argument.
            return CaliperMeasurementReader.FromBinary(binaryReader);
        }

        protected override void OnDataRead(KeyValuePair<TimeSpan, CaliperMeasurement> data)
        {
            // The caliper reports millivolts; the shared battery display takes decivolts.
            if (data.Value.BatteryInMillivolts != null)
                LayerReadingActivity.UpdateBatteryStatus(this, statusView, data.Value.BatteryInMillivolts.Value / 100);

            // Posted to the UI thread, because this callback is not assumed to run there.
            RunOnUiThread(() =>
            {
                // The caught exception is reported inside the posted action, because OnDataRead
                // has already returned by the time it runs.
                try { OnLengthMeasured(data.Value); }
                catch (Exception ex) { AppCore.HandleException(ex); }
            });
        }

        protected override void OnBluetoothConnectionClosed(BluetoothCloseReason closeReason)
        {
            try
            {
                // The status view is only updated while this activity is in front; the toasts show
                // either way.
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
                        // Posted to the UI thread because this callback is not assumed to run
                        // there; leaving through OnBackPressed also stops Bluetooth.
                        RunOnUiThread(() => OnBackPressed());
                        break;
                    case BluetoothCloseReason.NoDeviceFound:
                        if (thisIsCurrentActivity)
                            this.statusView.Update_InactiveStart();
                        AndroidGUI.ShowLongToast(this.translator.GetText("Listening", "NoBluetoothDevicesMessage"));
                        break;
                    case BluetoothCloseReason.ConnectionFailed:
                    case BluetoothCloseReason.UnknownError:
                        AndroidGUI.ShowLongToast(this.translator.GetText("Listening", "BluetoothConnectionFailedMessage"));
                        // Waits 3.5 s so the long toast can be read, then switches screens through
                        // the UI dispatcher.
                        Task.Delay(3500).ContinueWith(prevTask => UI.InvokeAsync(() => AppModel.StartActivityForState()));
                        break;
                    case BluetoothCloseReason.UnderlyingPortClosed:
                    case BluetoothCloseReason.UserAction:
                        // A closed port or the user's own stop leaves the screen at once, without
                        // a message.
                        AppModel.StartActivityForState();
                        break;
                    default:
                        // An unexpected reason is reported as an error rather than thrown, so the
                        // callback itself returns normally.
                        AppCore.HandleException(new Exception($"Unknown close reason: {closeReason}!"));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Attaches the close reason to the exception before it is reported.
                ex.Store(nameof(closeReason), closeReason);
                AppCore.HandleException(ex);
            }
        }
    }
}
