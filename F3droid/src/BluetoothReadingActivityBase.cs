/*
 * Drives a Bluetooth session for an activity: turning the adapter on, getting location permission
 * where needed, discovering and choosing a device, opening it and relaying parsed values of type T
 * to the subclass. StartBluetoothAsync runs the chain GetAdapterAndOpenConnectionAsync,
 * FindAndConnectToDeviceAsync, SelectBluetoothDeviceAsync and OpenBluetoothConnectionAsync, and
 * every failure along it goes to BeginHandlingBluetoothException or CloseBluetoothConnection. The
 * shared state is the discovery helper, the current EventReader and an isStarted flag, the last
 * two read and swapped with Interlocked. A connection counts as open only once the reader is
 * stored, and CloseBluetoothConnection reports a close to the subclass once per started session.
 */
using Android;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Zennorio.Common;
using Zennorio.Common.Bluetooth;
using Zennorio.SerialPort;
using Zennorio.SerialPort.Readers;
using Zennorio.Translation;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace F3droid
{
    /// <summary>
    /// Base type for activities which need to initialize a bluetooth connection. Handles searching for devices;
    /// asking the user to choose between multiple devices.
    /// </summary>
    public abstract class BluetoothReadingActivityBase<T> : ZennorioActivity
    {
        /// <summary>
        /// Reason passed to OnBluetoothConnectionClosed; each value is chosen at one of the failure
        /// or close points below.
        /// </summary>
        protected enum BluetoothCloseReason
        {
            AdapterNotAvailable,
            AdapterError,
            PermissionDenied,
            NoDeviceFound,
            ConnectionFailed,
            UnderlyingPortClosed,
            UserAction,
            UnknownError
        }

        /// <summary>
        /// Result of classifying a device name: Success devices are preferred, Failure devices are
        /// never offered, and Undefined devices are offered only when no Success device was found.
        /// </summary>
        protected enum BluetoothNameMatch
        {
            Success,
            Failure,
            Undefined
        }

        private readonly ITranslator translator;
        private BluetoothDiscoveryHelper? btDiscovery = null;
        private EventReader<T>? reader = null;
        /// <summary>
        /// Held as an int (1 or 0) so Interlocked can read and swap it; set to 1 when a start
        /// begins and back to 0 by CloseBluetoothConnection.
        /// </summary>
        private int isStarted = 0;

        protected BluetoothReadingActivityBase() : base(AppStorage.LogFileSystem)
        {
            // The translator is cached once here and used for every dialog text in this class.
            this.translator = AppModel.GeneralSettings.Translator;
        }

        protected override void OnDestroy()
        {
            // Bluetooth cleanup sits in its own try so that base.OnDestroy below still runs when
            // stopping or disposing throws.
            try
            {
                this.StopBluetooth();

                if (this.btDiscovery.NotNullReference())
                {
                    this.btDiscovery.Dispose();
                    this.btDiscovery = null;
                }
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.OnDestroy)).StoreFileLine());
            }

            try
            {
                base.OnDestroy();
            }
            catch (Exception exception)
            {
                AppCore.HandleException(exception);
            }
        }

        protected override void OnPause()
        {
            // Pausing only stops a running discovery; an open connection and its reader are left
            // in place.
            this.btDiscovery?.CancelDiscovery();
            base.OnPause();
        }

        /// <summary>
        /// Used twice: as the discovery predicate built in StartBluetoothAsync, and to filter the
        /// found devices in SelectBluetoothDeviceAsync.
        /// </summary>
        protected abstract BluetoothNameMatch MatchBluetoothDeviceName(string? name);

        /// <summary>
        /// Must return the reader that turns raw Bluetooth bytes into T values; a null return is
        /// treated as a failure, and the port is disposed.
        /// </summary>
        protected abstract ISerialPortReader<T>? OnBluetoothConnectionOpened(BluetoothReader binaryReader);

        /// <summary>
        /// Called from the EventReader's DataReceived event; any exception it throws goes to
        /// BeginHandlingBluetoothException instead of reaching the reader.
        /// </summary>
        protected abstract void OnDataRead(T data);

        protected abstract void OnBluetoothConnectionClosed(BluetoothCloseReason closeReason);

        private EventReader<T>? Reader
        {
            // Atomic read: CompareExchange with null and null never changes the field but returns
            // its current value.
            get { return Interlocked.CompareExchange(ref this.reader, null, null); }
        }

        private EventReader<T>? SetReader(EventReader<T>? newValue)
        {
            // Returns the previous reader, so whoever swaps it out is the only caller that gets to
            // dispose it.
            return Interlocked.Exchange(ref this.reader, newValue);
        }

        private bool IsStarted
        {
            get { return Interlocked.CompareExchange(ref this.isStarted, 0, 0) == 1; }
        }

        private bool SetIsStarted(bool value)
        {
            // Returns the previous state; for example a first close gets 1 and so true, and a
            // second close right after gets 0 and so false.
            return Interlocked.Exchange(ref this.isStarted, value ? 1 : 0) == 1;
        }

        private async Task GetAdapterAndOpenConnectionAsync(Func<string?, bool> isTargetDeviceName)
        {
            try
            {
                // The flag is raised before any step can fail, so even the first failure below
                // makes CloseBluetoothConnection see a change and report its reason.
                this.SetIsStarted(true);
                if (this.btDiscovery.NullReference())
                    this.btDiscovery = new BluetoothDiscoveryHelper();

                try
                {
                    await this.btDiscovery.TurnAdapterOnAsync();
                }
                catch (Exception exception)
                {
                    Log.Warn("Failed to turn bluetooth on!", exception);

                    // The Bluetooth error may be nested inside another exception;
                    // AdapterNotAvailable and AdapterDisabled both map to AdapterNotAvailable,
                    // while any other error, or none, falls through to AdapterError.
                    BluetoothException btException = ZennorioApp.GetFirstExceptionOfType<BluetoothException>(exception);
                    if (btException.NotNullReference())
                    {
                        if (btException.Error == BluetoothError.AdapterNotAvailable || btException.Error == BluetoothError.AdapterDisabled)
                        {
                            this.CloseBluetoothConnection(BluetoothCloseReason.AdapterNotAvailable);
                            return;
                        }
                        else if (btException.Error == BluetoothError.PermissionDenied)
                        {
                            this.CloseBluetoothConnection(BluetoothCloseReason.PermissionDenied);
                            return;
                        }
                    }

                    this.CloseBluetoothConnection(BluetoothCloseReason.AdapterError);
                    return;
                }

                // Before Android 12 Bluetooth discovery requires location permission, so a refusal
                // here ends the attempt as PermissionDenied.
                if (Build.VERSION.SdkInt < BuildVersionCodes.S)
                {
                    if (!await this.TryGetLocationAsync())
                    {
                        this.CloseBluetoothConnection(BluetoothCloseReason.PermissionDenied);
                        return;
                    }
                }

                await this.FindAndConnectToDeviceAsync(isTargetDeviceName);
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.GetAdapterAndOpenConnectionAsync)).StoreFileLine());
            }
        }

        private async Task<bool> TryGetLocationAsync()
        {
            // Runtime permissions do not exist before Android 6, so nothing has to be asked.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
                return true;

            if (Build.VERSION.SdkInt < BuildVersionCodes.Q)
            {
                if (this.CheckSelfPermission(Manifest.Permission.AccessCoarseLocation) == Permission.Granted)
                    return true;

                // The explanation dialog is shown only when Android reports that the user already
                // declined once; the permission request then follows either way.
                if (this.ShouldShowRequestPermissionRationale(Manifest.Permission.AccessCoarseLocation))
                    await AndroidGUI.OpenMessageDialog(this.translator.GetText(TranslationFileNames.Listening, Keys.LocationPermissionInfoDialog_Title), this.translator.GetText(TranslationFileNames.Listening, Keys.LocationPermissionInfoDialog_Message), this.translator.GetText(TranslationFileNames.Common, Keys.OKButton), null);

                if ((await base.RequestPermissionsAsync(new string[] { Manifest.Permission.AccessCoarseLocation }))[0] == Permission.Granted)
                    return true;

                return false;
            }

            // From Android 10 on, permission is obtained through LocationHelper; the result of
            // trying to switch location on is not checked, so the method returns true once
            // permission is granted.
            if (!await LocationHelper.GetLocationPermissionAsync())
                return false;

            string title = this.translator.GetText(TranslationFileNames.Listening, Keys.LocationPermissionInfoDialog_Title);
            string message = this.translator.GetText(TranslationFileNames.Listening, Keys.LocationPermissionInfoDialog_Message);
            string okButton = this.translator.GetText(TranslationFileNames.Common, Keys.OKButton);
            await LocationHelper.TryTurnOnLocation(this, title, message, okButton);
            return true;
        }

        private async Task FindAndConnectToDeviceAsync(Func<string?, bool> isTargetDeviceName)
        {
            try
            {
                BluetoothDevice? device = await this.SelectBluetoothDeviceAsync(isTargetDeviceName);
                // Null covers no devices found, no acceptable names, a cancelled selection dialog
                // and a failed search.
                if (device.NullReference())
                {
                    this.CloseBluetoothConnection(BluetoothCloseReason.NoDeviceFound);
                    return;
                }

                await this.OpenBluetoothConnectionAsync(device);
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.FindAndConnectToDeviceAsync)).StoreFileLine());
            }
        }

        private async Task<BluetoothDevice?> SelectBluetoothDeviceAsync(Func<string?, bool> isTargetDeviceName)
        {
            try
            {
                // A failing searching hook is reported but does not stop the search.
                this.OnBluetoothSearching();
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(exception);
            }

            List<BluetoothDevice>? foundDevices;
            try
            {
                foundDevices = await this.btDiscovery.FindAllDevices(isTargetDeviceName);
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.SelectBluetoothDeviceAsync)).StoreFileLine());
                // The error has already been reported here, so the caller only adds a
                // NoDeviceFound close, and that close notifies the subclass only if no earlier
                // close did.
                return null;
            }

            if (foundDevices.NullReference() || foundDevices.Count == 0)
                return null;

            // For example, with names A (Success), B (Undefined) and C (Failure), A is returned
            // directly; with two Success devices the user picks one of them; with no Success
            // device the user picks among the Undefined ones and never sees C.
            BluetoothDevice[] supported = foundDevices.Where(a => this.MatchBluetoothDeviceName(a.Name) == BluetoothNameMatch.Success).ToArray();
            if (supported.Length == 0)
            {
                BluetoothDevice[] unknown = foundDevices.Where(a => this.MatchBluetoothDeviceName(a.Name) != BluetoothNameMatch.Failure).ToArray();
                if (unknown.Length == 0)
                    return null;

                return await this.OpenDeviceListDialog(unknown);
            }

            if (supported.Length == 1)
                return supported[0];

            return await this.OpenDeviceListDialog(supported);
        }

        private async Task<BluetoothDevice?> OpenDeviceListDialog(BluetoothDevice[] devices)
        {
            // Sorting by address, ignoring case, gives a stable list order, and it must happen
            // before the labels are built because SelectedIndex indexes this same sorted array.
            Array.Sort(devices, (x, y) => StringComparer.OrdinalIgnoreCase.Compare(x.Address, y.Address));

            AndroidGUI.ItemsDialogResult selection = await AndroidGUI.OpenItemsDialog(
                this.translator.GetText(TranslationFileNames.Listening, Keys.SelectDeviceDialog_Title),
                devices.Select(a => a.Name.NullOrWhiteSpace() ? a.Address : a.Name).ToArray(),
                null,
                this.translator.GetText(TranslationFileNames.Common, Keys.CancelButton));

            // A cancelled dialog gives null, which the caller reports as NoDeviceFound.
            if (selection.DialogResult)
                return devices[selection.SelectedIndex];

            return null;
        }

        private async Task OpenBluetoothConnectionAsync(BluetoothDevice device)
        {
            if (device.NullReference())
                throw new ArgumentNullException(nameof(device)).StoreFileLine();

            try
            {
                // Addresses are compared ignoring case; for a device that is not yet paired, an
                // informational dialog about pairing is shown before the connection is opened.
                if (!this.btDiscovery.PairedDevices.Select(d => d.Address).Contains(device.Address, StringComparer.OrdinalIgnoreCase))
                    await AndroidGUI.OpenMessageDialog(this.translator.GetText(TranslationFileNames.Listening, Keys.PairingInfoDialog_Title), this.translator.GetText(TranslationFileNames.Listening, Keys.PairingInfoDialog_Message), this.translator.GetText(TranslationFileNames.Common, Keys.OKButton), null);

                BluetoothReader binaryReader = new BluetoothReader(device);

                // Open runs inside UI.Invoke, and the lambda's bool tells the code below whether
                // to continue; its failure is reported inside the lambda.
                bool openSuccess = UI.Invoke(() =>
                {
                    try
                    {
                        binaryReader.Open();
                        return true;
                    }
                    catch (Exception exception)
                    {
                        this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.OpenBluetoothConnectionAsync)).StoreFileLine());
                        return false;
                    }
                });

                // On failure the handler has already closed or reported the session, so no reader
                // is created.
                if (!openSuccess)
                    return;

                ISerialPortReader<T>? deviceReader = null;
                try
                {
                    deviceReader = this.OnBluetoothConnectionOpened(binaryReader);
                    if (deviceReader.NullReference())
                        throw new Exception("Null reader returned!").StoreFileLine();
                }
                catch (Exception exception)
                {
                    // The opened port is released, and the failure is reported as an unknown
                    // Bluetooth error, which closes the connection.
                    binaryReader.Dispose();
                    this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.OpenBluetoothConnectionAsync)).StoreFileLine());
                    return;
                }

                // The events are wired before the reader is stored, so IsBluetoothConnected
                // becomes true only for a reader whose data, error and close events are already
                // handled.
                EventReader<T> reader = new EventReader<T>(deviceReader);
                reader.DataReceived += (T data) =>
                {
                    try
                    {
                        this.OnDataRead(data);
                    }
                    catch (Exception exception)
                    {
                        this.BeginHandlingBluetoothException(exception);
                    }
                };
                reader.ErrorReceived += (Exception exception) =>
                {
                    this.BeginHandlingBluetoothException(exception);
                };
                reader.Closed += this.OnEventReaderClosed;

                this.SetReader(reader);
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.OpenBluetoothConnectionAsync)).StoreFileLine());
                return;
            }
        }

        /// <summary>
        /// Maps the reader's close reasons onto BluetoothCloseReason; an unknown reason becomes a
        /// plain Exception, which BeginHandlingBluetoothException passes to AppCore without closing
        /// the connection.
        /// </summary>
        private void OnEventReaderClosed(EventReader.CloseReason closeReason)
        {
            switch (closeReason)
            {
                case EventReader.CloseReason.UnderlyingPortClosed:
                    this.CloseBluetoothConnection(BluetoothCloseReason.UnderlyingPortClosed);
                    break;
                case EventReader.CloseReason.UserAction:
                    this.CloseBluetoothConnection(BluetoothCloseReason.UserAction);
                    break;
                default:
                    this.BeginHandlingBluetoothException(new Exception($"Unknown close reason: {closeReason}!"));
                    break;
            }
        }

        private void CloseBluetoothConnection(BluetoothCloseReason reason)
        {
            // Reads and clears the flag in one step, so when closes overlap only the one that saw
            // 1 notifies the subclass.
            bool changed = this.SetIsStarted(false);
            try
            {
                // Taking the reader out atomically means only the caller that got it disposes it;
                // later callers get null and skip disposal.
                this.SetReader(null)?.Dispose();
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.CloseBluetoothConnection)).StoreFileLine());
            }

            if (changed)
            {
                try
                {
                    Log.Debug($"Bluetooth connection closed ({reason})");
                    this.OnBluetoothConnectionClosed(reason);
                }
                catch (Exception exception)
                {
                    this.BeginHandlingBluetoothException(exception);
                }

            }
        }

        /// <summary>
        /// A Bluetooth exception found anywhere in the chain is returned as is, so its specific
        /// Error still drives handling; any other exception is wrapped as Unknown with the given
        /// source, which leads to an UnknownError close.
        /// </summary>
        private static Exception TryWrapAsUnspecifiedBluetoothException(Exception ex, string unspecifiedSource)
        {
            if (ex.NullReference())
                return ex;

            if (ZennorioApp.GetFirstExceptionOfType<BluetoothException>(ex).NotNullReference())
                return ex;

            return new BluetoothException(BluetoothError.Unknown, ex, unspecifiedSource);
        }

        protected bool IsBluetoothConnected
        {
            // True from the end of OpenBluetoothConnectionAsync until a close removes the reader;
            // false during discovery and device selection.
            get { return this.Reader.NotNullReference(); }
        }

        protected async Task StartBluetoothAsync()
        {
            try
            {
                // An already open connection is kept; the call then does nothing.
                if (this.IsBluetoothConnected)
                    return;

                Log.Debug("Opening Bluetooth connection...");
                // A Success name only ends discovery early; every device found still reaches the
                // Undefined fallback in SelectBluetoothDeviceAsync.
                await this.GetAdapterAndOpenConnectionAsync((string? name) => this.MatchBluetoothDeviceName(name) == BluetoothNameMatch.Success);
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.StartBluetoothAsync)).StoreFileLine());
            }
        }

        protected void StopBluetooth()
        {
            try
            {
                // With no reader stored there is nothing to close, so no UserAction close is
                // reported.
                if (this.IsBluetoothConnected)
                    this.CloseBluetoothConnection(BluetoothCloseReason.UserAction);
            }
            catch (Exception exception)
            {
                this.BeginHandlingBluetoothException(TryWrapAsUnspecifiedBluetoothException(exception, nameof(BluetoothReadingActivityBase<T>) + "." + nameof(this.StopBluetooth)).StoreFileLine());
            }
        }

        protected static bool IsArborSonic3DBluetoothName(string? name)
        {
            // Case-insensitive substring match on either spelling, with or without the space; a
            // null name yields -1 from both checks, so the result is false.
            return (name?.IndexOf("ArborSonic 3D", StringComparison.OrdinalIgnoreCase) ?? -1) != -1 || (name?.IndexOf("ArborSonic3D", StringComparison.OrdinalIgnoreCase) ?? -1) != -1;
        }

        protected static bool IsCaliperBluetoothName(string? name)
        {
            // Matches anywhere in the name ignoring case, for example "Digital CALIPER 2"; a null
            // name gives false.
            return (name?.IndexOf("caliper", StringComparison.OrdinalIgnoreCase) ?? -1) != -1;
        }

        /// <summary>
        /// Hook called right before device discovery starts; empty by default.
        /// </summary>
        protected virtual void OnBluetoothSearching()
        { }

        protected virtual void BeginHandlingBluetoothException(Exception exception)
        {
            if (exception.NullReference())
                return;

            // Only the first Bluetooth exception found in the chain decides the branch taken
            // below.
            BluetoothException btException = ZennorioApp.GetFirstExceptionOfType<BluetoothException>(exception);

            if (btException.NotNullReference())
            {
                // Connection failures and unknown errors end the session with the matching close
                // reason.
                if (btException.Error == BluetoothError.ConnectionFailed)
                {
                    Log.Error("Bluetooth connection failed!", exception);
                    this.CloseBluetoothConnection(BluetoothCloseReason.ConnectionFailed);
                    return;
                }
                else if (btException.Error == BluetoothError.Unknown)
                {
                    Log.Error("Unknown bluetooth error!", exception);
                    this.CloseBluetoothConnection(BluetoothCloseReason.UnknownError);
                    return;
                }
                else if (btException.Error == BluetoothError.ParsingError)
                {
                    // Parsing errors are only logged, and the connection stays open.
                    Log.Warn("Bluetooth parsing error!", exception);
                    return;
                }
            }

            // Non-Bluetooth exceptions and Bluetooth errors with no branch above go to the
            // app-wide handler without closing the connection.
            AppCore.HandleException(exception);
        }
    }
}
