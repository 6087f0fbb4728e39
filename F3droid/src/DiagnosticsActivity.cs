/*
 * Connects over Bluetooth to an ArborSonic 3D device and shows the raw text lines it sends,
 * instead of decoding measurements. The base class drives the connection through the overridden
 * callbacks: searching, name matching, connection opened and connection closed. When a connection
 * opens, a chain of readers is built whose outer layer appends each line to the on-screen text
 * view on the UI thread and returns a fixed block, so OnDataRead has nothing to do. The status
 * view's single button toggles between start and stop, and most close reasons send the user back
 * to the activity chosen by AppModel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Android.App;
using Android.Bluetooth;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using Zennorio.Common;
using Zennorio.Common.Bluetooth;
using Zennorio.SerialPort;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.SerialPort.Readers;
using Zennorio.Translation;

using Mechanical.Core;
using Mechanical.Conditions;
using Mechanical.MVVM;


namespace F3droid {
	/// <summary>
	/// The activity handles orientation and screen-size changes itself, so rotating does not
	/// recreate it and clear the appended output.
	/// </summary>
	[Activity(Label = "ArborSonic 3D: Diagnostics", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
	public class DiagnosticsActivity : BluetoothReadingActivityBase<F3DBlock> {
        private ITranslator translator;
        private BluetoothStatusView statusView;
        private TextView outputTextView;
        private ScrollView scrollView;

		public DiagnosticsActivity() : base() {
		}

        /// <summary>
        /// Called from both OnCreate and OnResume, so toasts use the translator currently set in
        /// the general settings.
        /// </summary>
        private void LoadTranslations() {
            this.translator = AppModel.GeneralSettings.Translator;
        }

		protected override void OnCreate(Bundle bundle) {
			try {
				base.OnCreate(bundle);

				this.SetContentView(Resource.Layout.Diagnostics);
                this.LoadTranslations();

                this.statusView = new BluetoothStatusView(this);
                // The async lambda becomes an async void handler, so exceptions are caught inside
                // it rather than escaping the event.
                this.statusView.StartStopClick += async (object s, EventArgs e) => {
                    try {
                        // The button is disabled while starting or stopping so a second tap
                        // cannot run a start and a stop at the same time.
                        // OnBluetoothConnectionOpened enables the stop button again once data flows.
                        this.statusView.UpdateButton(false, false);
                        // The current connection state decides the action, so one button serves as
                        // both start and stop.
                        if (!this.IsBluetoothConnected) {
                            this.statusView.UpdateStatus_TurningOn();
                            await this.StartBluetoothAsync();
                        }
                        else {
                            this.statusView.UpdateStatus_Disconnecting();
                            this.StopBluetooth();
                        }
                    } catch (Exception ex) {
                        ex.Handle();
                    }
                };
                var bottomPanel = FindViewById<LinearLayout>(Resource.Id.BottomPanel);
                // Index 0 puts the status view before any children the layout already gives the
                // bottom panel.
                bottomPanel.AddView(this.statusView, 0);

                this.outputTextView = this.FindViewById<TextView>(Resource.Id.OutputTextView);
                this.outputTextView.Text = string.Empty;
                this.scrollView = this.FindViewById<ScrollView>(Resource.Id.OutputScroll);
            } catch (Exception ex) {
                ex.Handle();
			}
		}

        protected override void OnResume()
        {
            try
            {
                base.OnResume();
                this.LoadTranslations();
            }
            catch (Exception ex)
            {
                ex.Handle();
            }
        }

        /// <summary>
        /// Bluetooth is stopped before navigating away, so the connection does not outlive this
        /// screen.
        /// </summary>
        public override void OnBackPressed() {
            try {
                this.StopBluetooth();
                AppModel.StartActivityForState();
            } catch (Exception ex) {
                ex.Handle();
            }
        }

        protected override void OnBluetoothSearching() {
            this.statusView.UpdateStatus_Searching();
        }

        /// <summary>
        /// Only ArborSonic 3D names give Success; every other name gives Undefined, not an explicit
        /// rejection.
        /// </summary>
        protected override BluetoothNameMatch MatchBluetoothDeviceName(string name) {
            if (IsArborSonic3DBluetoothName(name))
                return BluetoothNameMatch.Success;

            return BluetoothNameMatch.Undefined;
        }

        protected override ISerialPortReader<F3DBlock> OnBluetoothConnectionOpened(BluetoothReader binaryReader) {
            // Innermost first: bytes are split into lines with the F3D encoding, each line gets a
            // TimeSpan from TimeStampReader, and the outer reader displays it.
            var rawReader = new TextViewAppendingReader(
                reader: new TimeStampReader<KeyValuePair<string, byte[]>>(
                    reader: new LegacyBinaryLineReader(binaryReader, F3DRawDataReader.DefaultEncoding, autoClose: false)),
                activity: this,
                textView: this.outputTextView,
                scrollView: this.scrollView
                );

            this.statusView.UpdateStatus_DataOK();
            this.statusView.UpdateButton(false, true);

            return rawReader;
        }

        private class TextViewAppendingReader : ISerialPortReader<F3DBlock>, ISerialPortBase {
            /// <summary>
            /// One shared block with box IDs 0 to 3 is returned for every line, so callers get a
            /// non-default value without any real data.
            /// </summary>
            private static readonly F3DBlock PlaceholderBlock = new F3DBlock(new[] {
                F3DRawData.FromMeasurement( boxID : 0 ),
                F3DRawData.FromMeasurement( boxID : 1 ),
                F3DRawData.FromMeasurement( boxID : 2 ),
                F3DRawData.FromMeasurement( boxID : 3 ),
            }, 8);

            private readonly ISerialPortReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>> reader;
            private readonly Activity activity;
            private readonly TextView textView;
            private readonly ScrollView scrollView;

            public TextViewAppendingReader(
                ISerialPortReader<KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>>> reader,
                Activity activity,
                TextView textView,
                ScrollView scrollView) {

                this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
                this.activity = activity ?? throw new ArgumentNullException(nameof(activity));
                this.textView = textView ?? throw new ArgumentNullException(nameof(textView));
                this.scrollView = scrollView ?? throw new ArgumentNullException(nameof(scrollView));
            }

            public void Close() {
                try {
                    this.reader.Close();
                } catch (Exception ex) {
                    ex.StoreFileLine();
                    throw;
                }
            }

            public bool IsOpen {
                get {
                    return this.reader.IsOpen;
                }
            }

            public bool Read(out F3DBlock dataOut) {
                KeyValuePair<TimeSpan, KeyValuePair<string, byte[]>> readerOut;

                try {
                    // If the inner reader yields nothing, false is returned and the screen is left
                    // unchanged.
                    if (!this.reader.Read(out readerOut)) {
                        dataOut = default( F3DBlock );
                        return false;
                    }
                } catch (TimeoutException) {
                    throw;
                } catch (Exception ex) {
                    ex.StoreFileLine();
                    throw;
                }

                // The port is checked again after a successful read, so a line that arrives just
                // as the connection closes is dropped, not shown.
                if (!this.IsOpen) {
                    dataOut = default(F3DBlock);
                    return false;
                }

                // Only the line text is used; the timestamp and the byte payload are ignored.
                var line = readerOut.Value.Key;

                // The line is captured in a local and the update is posted, because view changes
                // must run on the UI thread.
                activity.RunOnUiThread(() => {
                    this.textView.Text += $"{line}{System.Environment.NewLine}";

                    // A line ending in ">" after trailing whitespace is trimmed gets an extra
                    // blank line, so "OK> " shows as "OK> " plus two line breaks; a null line
                    // skips this because the chain yields null.
                    if (line?.TrimEnd()?.EndsWith(">", StringComparison.Ordinal) == true)
                        this.textView.Text += System.Environment.NewLine;

                    // Scrolls to the bottom so the newest line stays visible.
                    this.scrollView.FullScroll(FocusSearchDirection.Down);
                });

                dataOut = PlaceholderBlock;
                return true;
            }
        }

        /// <summary>
        /// Left empty because every block read here is the placeholder and holds nothing to
        /// process.
        /// </summary>
        protected override void OnDataRead(F3DBlock data) {
        }

        protected override void OnBluetoothConnectionClosed(BluetoothCloseReason closeReason) {
            try {
                // The status view is only updated when this activity is the current one; toasts
                // are shown either way.
                var isCurrentActivity = ZennorioApp.CurrentActivity == this;

                switch (closeReason) {
                    case BluetoothCloseReason.AdapterNotAvailable:
                        if (isCurrentActivity)
                            this.statusView.Update_InactiveStart();

                        AndroidGUI.ShowLongToast(translator.GetText("Listening", "BluetoothAdapterMissingMessage"));
                        break;
                    case BluetoothCloseReason.AdapterError:
                        if (isCurrentActivity)
                            this.statusView.Update_InactiveStart();

                        AndroidGUI.ShowLongToast(translator.GetText("Listening", "BluetoothAdapterErrorMessage"));
                        break;
                    case BluetoothCloseReason.PermissionDenied:
                        // Posted to the UI thread so OnBackPressed stops Bluetooth and leaves the
                        // screen from there.
                        this.RunOnUiThread(() => this.OnBackPressed());
                        break;
                    case BluetoothCloseReason.NoDeviceFound:
                        if (isCurrentActivity)
                            this.statusView.Update_InactiveStart();

                        AndroidGUI.ShowLongToast(translator.GetText("Listening", "NoBluetoothDevicesMessage"));
                        break;
                    case BluetoothCloseReason.ConnectionFailed:
                    case BluetoothCloseReason.UnknownError:
                        AndroidGUI.ShowLongToast(translator.GetText("Listening", "BluetoothConnectionFailedMessage"));
                        // The toast is shown at once, and the state-driven activity is started on
                        // the UI thread only after 3500 ms.
                        Task.Delay(3500).ContinueWith(prevTask => {
                            return UI.InvokeAsync(() => {
                                AppModel.StartActivityForState();
                            });
                        });

                        break;
                    // A closed port or a user stop navigates away at once, without a message.
                    case BluetoothCloseReason.UnderlyingPortClosed:
                    case BluetoothCloseReason.UserAction:
                        AppModel.StartActivityForState();
                        break;
                    default:
                        // An unknown reason is reported through Handle, not thrown, so this
                        // callback does not fail.
                        new Exception($"Unknown close reason: {closeReason}!").Handle();
                        break;
                }
            } catch (Exception ex) {
                // The close reason is attached to the exception so the report shows which case
                // failed.
                ex.Store("closeReason", closeReason);
                ex.Handle();
            }
        }
	}
}
