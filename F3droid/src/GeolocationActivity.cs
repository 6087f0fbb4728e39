/*
 * Shows a screen that searches for the device location and, once the user accepts, stores the fix
 * on the current project. OnCreate checks for a project, location permission and enabled location
 * services, then starts a GpsBackgroundTask that polls the GPS in the background, cycling through
 * GpsRequestParameters, and raises LocationProcessed so the status label updates and OK is
 * enabled. OK and back call Accept, Cancel calls Cancel; either stops the loop, whose finish
 * callback hands control to StartActivityForState. OnDestroy then blocks for the loop's result
 * and, if one was kept, writes it to the project and starts a save.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Zennorio.Common;
using Zennorio.F3DModel;
using Zennorio.Translation;
using Mechanical.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace F3droid
{
    /// <summary>
    /// Orientation and screen size changes are handled by the activity instead of recreating it, so
    /// a rotation does not run OnDestroy and end the search.
    /// </summary>
    [Activity(Label = "ArborSonic 3D: Location",
    ConfigurationChanges = Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize)]
    public class GeolocationActivity : ZennorioActivity
    {
        /// <summary>
        /// Set by LoadTranslations; read later for the location prompt and, from the location
        /// callback, for the status labels.
        /// </summary>
        private ITranslator translator;
        /// <summary>
        /// Null until OnCreate gets past its project, permission and location checks; OnDestroy and
        /// OnBackPressed use ?. for that case.
        /// </summary>
        private GpsBackgroundTask locationSearchTask;

        public GeolocationActivity() : base(AppStorage.LogFileSystem) { }

        /// <summary>
        /// Fills the buttons and labels of the gps layout, so it has to run after SetContentView;
        /// the status label shows the no-data text until a location arrives.
        /// </summary>
        private void LoadTranslations()
        {
            translator = AppModel.GeneralSettings.Translator;
            FindViewById<TextView>(Resource.Id.gps_ok).Text = translator.GetText("Common", "OKButton", null, true);
            FindViewById<TextView>(Resource.Id.gps_cancel).Text = translator.GetText("Common", "CancelButton", null, true);
            FindViewById<TextView>(Resource.Id.gps_title_label).Text = translator.GetText("Geolocation", "GpsTitle_Label", null, true);
            FindViewById<TextView>(Resource.Id.gps_status_label).Text = translator.GetText("Geolocation", "GpsStatus_NoData_Label", null, true);
        }

        /// <summary>
        /// Called when the activity is first started
        /// </summary>
        protected override async void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                var project = AppModel.CurrentProject;
                // Without a current project there is nowhere to store a result, so control goes to
                // StartActivityForState and the search never starts.
                if (project == null || AppModel.ProjectName == null)
                {
                    AppModel.StartActivityForState();
                    return;
                }

                _ = AppModel.GeneralSettings.Translator; // Check that it's initialized.

                SetContentView(Resource.Layout.gps);
                LoadTranslations();

                var okButton = FindViewById<Button>(Resource.Id.gps_ok);
                okButton.SetBackgroundColor(Android.Graphics.Color.LightGray);
                // OK stays disabled and grey until GpsBackgroundTask_LocationProcessed receives
                // its first non-null location.
                okButton.Enabled = false;
                okButton.Click += (sender, e) =>
                {
                    try
                    {
                        // Accepting will put the location info on project object 
                        // when the activity is destroyed.
                        locationSearchTask.Accept();
                    }
                    catch (Exception ex)
                    {
                        AppCore.HandleException(ex);
                    }
                };

                var cancelButton = FindViewById<Button>(Resource.Id.gps_cancel);
                cancelButton.SetBackgroundColor(Android.Graphics.Color.LightGray);
                cancelButton.Click += (sender, e) =>
                {
                    try
                    {
                        // GPS background thread will be cancelled when
                        // the activity is destroyed.
                        locationSearchTask.Cancel();
                    }
                    catch (Exception ex)
                    {
                        AppCore.HandleException(ex);
                    }
                };


                // Each early exit from here on leaves locationSearchTask null, so OnDestroy stores
                // nothing.
                var gotPermission = await LocationHelper.GetLocationPermissionAsync();
                if (!gotPermission)
                {
                    AppModel.StartActivityForState();
                    return;
                }

                var turnOnLocationMsg = translator.GetText("Geolocation", "TurnOnLocationMessage", null, true);
                var okText = translator.GetText("Common", "OKButton", null, true);

                // Asks the user to enable location services; the search starts only when this
                // reports them on.
                var locationIsTurnedOn = await LocationHelper.TryTurnOnLocation(this, titleText: null, turnOnLocationMsg, okText);
                if (!locationIsTurnedOn)
                {
                    AppModel.StartActivityForState();
                    return;
                }

                // Start the GPS:

                locationSearchTask = GpsBackgroundTask.StartNew(
                    whenFinished: () =>
                    {
                        // Runs on the background task once the search loop ends, whether through
                        // Accept, Cancel or a location error that stops the loop.
                        AppModel.StartActivityForState();
                    });

                // Initial update of the UI.
                GpsBackgroundTask_LocationProcessed(null);

                // The handler is raised from the background task, which is why it posts its UI
                // changes through RunOnUiThread.
                locationSearchTask.LocationProcessed += GpsBackgroundTask_LocationProcessed;
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// Called when the activity is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                base.OnDestroy();

                // If Accept already cancelled the token, this call does nothing and the kept
                // result stands; otherwise it marks the result as discarded before stopping the
                // loop.
                locationSearchTask?.Cancel(); // Order background thread to stop.
                // Blocks the UI thread until the loop exits; the cancelled token ends the
                // one-second delay at once, and a pending location request also receives the
                // token.
                var locationResult = locationSearchTask?.WaitForResult(); // Wait for background thread to finish.

                // Non-null only when the loop ended with DiscardResult false and at least one fix
                // timestamped after the search began.
                if (locationResult != null)
                {
                    var project = AppModel.CurrentProject;
                    if (project != null)
                    {
                        project.GpsLocation_Android = new GpsCoordinate(locationResult.Latitude, locationResult.Longitude);
                        AppModel.BeginSaveProject();

                        // If the project screen is the current activity, its GPS label is
                        // refreshed to show the stored coordinate.
                        var projectActivity = ZennorioApp.CurrentActivity as ProjectActivity;
                        if (projectActivity != null)
                        {
                            projectActivity.UpdateGpsValueLabel();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// base.OnBackPressed is not called; back accepts the current fix, and leaving the screen
        /// is left to the whenFinished callback. Further presses find the token cancelled and
        /// change nothing.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                locationSearchTask?.Accept();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// Update the UI with the freshest information.
        /// </summary>
        /// <param name="currentBestLocation">Current best guess for device location, null if unable to get any.</param>
        private void GpsBackgroundTask_LocationProcessed(Location currentBestLocation)
        {
            // Formatted before posting to the UI thread, as local HH:mm:ss of the fix timestamp;
            // with null it is empty and not shown.
            string timestampString = currentBestLocation == null ?
                String.Empty :
                currentBestLocation.Timestamp.ToLocalTime().DateTime.ToString("HH:mm:ss");

            RunOnUiThread(() =>
            {
                // A null location, as in the initial call from OnCreate, leaves the button and
                // label unchanged.
                if (currentBestLocation != null)
                {
                    var okBtn = FindViewById<Button>(Resource.Id.gps_ok);
                    if (!okBtn.Enabled)
                    {
                        okBtn.Enabled = true;
                        okBtn.SetBackgroundColor(Android.Graphics.Color.LightGreen);                       
                    }

                    string timeLabel = translator?.GetText("Geolocation", "GpsStatus_Time_Label", null, true);
                    string accuracyLabel = translator?.GetText("Geolocation", "GpsStatus_Accuracy_Label", null, true);
                    // Example: accuracy 4.6 at latitude 47.5 and longitude 19.04 shows as "5 m"
                    // and "47.500000 19.040000" below the time line.
                    FindViewById<TextView>(Resource.Id.gps_status_label).Text =
                        $"{timeLabel}: {timestampString}" +
                        $"\n{accuracyLabel}: {currentBestLocation.Accuracy:F0} m" +
                        $"\n{currentBestLocation.Latitude:0.000000} {currentBestLocation.Longitude:0.000000}";
                }
            });
        }

        /// <summary>
        /// Gets distance in meters between the two specified locations. 
        /// </summary>
        private static double GetDistanceInMeters(Location loc1, Location loc2)
        {
            // Both locations are required; the distance is computed in kilometres and converted,
            // so 0.25 km returns 250.
            if (loc1 == null || loc2 == null)
            {
                throw new ArgumentNullException();
            }

            double distInKilometers = Location.CalculateDistance(loc1, loc2, DistanceUnits.Kilometers);
            return distInKilometers * 1000.0;
        }

        /// <summary>
        /// Different parameter combinations to be passed to the GPS chip.
        /// </summary>
        private class GpsRequestParameters
        {
            /// <summary>
            /// Five Best requests (four of 10 s, then one of 20 s), then the same pattern at
            /// Medium; Next wraps from the last entry back to the first, so the cycle repeats for
            /// as long as the search runs.
            /// </summary>
            private static readonly GpsRequestParameters[] requestOrder = new GpsRequestParameters[]
            {
                new GpsRequestParameters(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Best, TimeSpan.FromSeconds(20.0)),

                new GpsRequestParameters(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10.0)),
                new GpsRequestParameters(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(20.0)),
            };

            private readonly GeolocationAccuracy accuracy;
            private readonly TimeSpan timeout;

            private GpsRequestParameters(GeolocationAccuracy accuracy, TimeSpan timeout)
            {
                this.accuracy = accuracy;
                this.timeout = timeout;
            }

            /// <summary>
            /// Creates a request based on these values.
            /// </summary>
            internal GeolocationRequest CreateRequest()
            {
                return new GeolocationRequest(accuracy, timeout);
            }

            /// <summary>
            /// First parameters to try initially.
            /// </summary>
            internal static GpsRequestParameters First => requestOrder[0];

            /// <summary>
            /// Gets the parameters to be tried after these ones.
            /// </summary>
            internal GpsRequestParameters Next => requestOrder[(Index + 1) % requestOrder.Length];

            /// <summary>
            /// Index of this parameter set in the request order.
            /// </summary>
            private int Index
            {
                // Finds this instance by reference in requestOrder; the constructor is private, so
                // every instance is one of the array entries.
                get
                {
                    for (int i = 0; i < requestOrder.Length; i++)
                    {
                        if (this == requestOrder[i])
                        {
                            return i;
                        }
                    }

                    return Int32.MinValue;
                }
            }
        }

        /// <summary>
        /// Handles getting the gps coordinates until manually cancelled.
        /// </summary>
        private class GpsBackgroundTask
        {
            /// <summary>
            /// Cancelled by whichever of Accept or Cancel comes first; its token stops both the
            /// location request and the delay between polls.
            /// </summary>
            private readonly CancellationTokenSource cts;
            private readonly Action whenFinished;
            private readonly Task<Location> locationSearchTask;
            private int discardResult; // 0 for false, 1 for true; allows use of Interlocked.

            /// <summary>
            /// Creates a GPS manager and starts searching for the position.
            /// </summary>
            private GpsBackgroundTask(Action finished)
            {
                cts = new CancellationTokenSource();
                whenFinished = finished;

                DiscardResult = false;
                // The loop starts from the constructor, so StartNew returns with the search
                // already running.
                locationSearchTask = Task.Run(BackgroundWork, cts.Token);
            }

            /// <summary>
            /// Creates a GPS helper and starts searching for the position.
            /// </summary>
            internal static GpsBackgroundTask StartNew(Action whenFinished)
            {
                return new GpsBackgroundTask(whenFinished);
            }

            /// <summary>
            /// Does the actual GPS work.
            /// </summary>
            private async Task<Location> BackgroundWork()
            {
                // The callback sits in finally so it runs whether the loop returns or throws, and
                // its own exceptions are swallowed so they cannot replace the location result.
                try
                {
                    return await TryGetLocationRepeatedly(cts.Token);
                }
                finally
                {
                    try
                    {
                        // Notify background thread work is done.
                        whenFinished?.Invoke();
                    }
                    catch
                    {
                        // Ignore exceptions.
                    }
                }
            }

            /// <summary>
            /// Polls about once per second plus request time until cancelled, or until location is
            /// unsupported, turned off or not permitted, and returns the latest fresh fix, or null
            /// when DiscardResult is set at exit.
            /// </summary>
            private async Task<Location> TryGetLocationRepeatedly(CancellationToken token)
            {
                var searchStartTime = DateTimeOffset.UtcNow;

                var gpsParameters = GpsRequestParameters.First;

                Location lastLocation = null;
                while (true)
                {
                    try
                    {
                        var location = await TryGetLocationOnce(gpsParameters, token);
                        // Advances only after a request returns; a request that throws is retried
                        // with the same parameters after the delay.
                        gpsParameters = gpsParameters.Next;

                        if (token.IsCancellationRequested)
                        {
                            break;
                        }

                        // Fixes timestamped before searchStartTime, such as a cached position, are
                        // ignored; each fresh fix replaces the previous one whatever its accuracy.
                        if (location != null && location.Timestamp >= searchStartTime)
                        {
                            // Received fresh location data.
                            lastLocation = location;
                        }

                        // Raised after every completed request, with the last fresh fix, or null
                        // if none has arrived yet.
                        LocationProcessed?.Invoke(lastLocation);
                    }
                    catch (FeatureNotSupportedException ex)
                    {
                        // Handle not supported on device exception
                        Log.Error("GPS: Location not supported!", ex);
                        // These breaks end the search like Accept does: lastLocation is returned
                        // unless Cancel ran first.
                        break;
                    }
                    catch (FeatureNotEnabledException ex)
                    {
                        // Handle not enabled on device exception
                        Log.Error("GPS: Location turned off!", ex);
                        break;
                    }
                    catch (PermissionException ex)
                    {
                        // Handle permission exception
                        Log.Warn("GPS: Permission denied!", ex);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Unable to get location
                        Log.Error("GPS: Unable to get location!", ex);
                    }

                    // With the token cancelled this delay throws at once, which is how the loop
                    // usually ends after Accept or Cancel, including when the request itself
                    // failed and was logged above.
                    try
                    {
                        // Wait, so we don't poll the GPS too often. Poll frequency (in milliseconds).
                        await Task.Delay(1000, token);
                    }
                    catch (TaskCanceledException)
                    {
                        // Also indicates that we can exit the loop and return.
                        break;
                    }
                }

                // DiscardResult is read once here, so a Cancel made after the loop ended, such as
                // the one in OnDestroy following Accept, cannot drop the result.
                return DiscardResult ? null : lastLocation;
            }

            private static async Task<Location> TryGetLocationOnce(GpsRequestParameters parameters, CancellationToken token)
            {
                return await Geolocation.GetLocationAsync(parameters.CreateRequest(), token);
            }

            /// <summary>
            /// Cancels the search.
            /// </summary>
            internal void Cancel()
            {
                // The guard lets the first of Cancel and Accept decide the outcome; later calls to
                // either change nothing.
                if (!cts.IsCancellationRequested)
                {
                    DiscardResult = true;
                    cts.Cancel();
                }
            }

            /// <summary>
            /// Accepts the current location and cancels the search.
            /// </summary>
            internal void Accept()
            {
                if (!cts.IsCancellationRequested)
                {
                    DiscardResult = false;
                    cts.Cancel();
                }
            }

            /// <summary>
            /// Waits and gets the result
            /// </summary>
            internal Location WaitForResult()
            {
                // Blocking wait - this command is run in the activity destroy method,
                // so we wait until the background thread finishes its work.
                return locationSearchTask.Result;
            }

            /// <summary>
            /// Raised on the background task, not on the UI thread.
            /// </summary>
            internal event Action<Location> LocationProcessed;

            private bool DiscardResult
            {
                // CompareExchange with equal values reads the field atomically without changing
                // it.
                get { return Interlocked.CompareExchange(ref discardResult, 0, 0) == 1; }
                set { Interlocked.Exchange(ref discardResult, value ? 1 : 0); }
            }
        }
    }
}
