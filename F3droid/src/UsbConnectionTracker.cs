/*
 * Keeps a process-wide connected flag in step with USB state broadcasts and blocks saving while an
 * MTP connection is active. Initialize subscribes once to UsbBroadcastReceiver.Default. A
 * configured MTP connection disables saving and shows a dialog, and a disconnect re-enables saving
 * and hides it.
 */
using Android.Content;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Zennorio.Common;
using Mechanical.Core;

namespace F3droid {
	public static class UsbConnectionTracker {
		public const bool SimulationOnly = false;

		public static void Initialize() {
			lock(syncLock) {
				if(isInitialized) {
					return;
				}
				isInitialized = true;
				UsbBroadcastReceiver.Default.UsbStateChanging += OnChanging;
				UsbBroadcastReceiver.Default.UsbStateChanged += OnUsbStateChanged;
			}
		}

		static void OnUsbStateChanged(UsbBroadcastReceiver.UsbState state) {
			Log.Debug($"USB state changed: {state}");
			// A state that is connected but not configured or not MTP is ignored, so the flag
			// stays unchanged.
			if(state.Connected && state.Configured && state.MTP) {
				OnConnected();
			} else if(!state.Connected) {
				OnDisconnected();
			}
		}

		public static bool IsConnected {
			get { lock(syncLock) { return isConnected; } }
		}

		static bool SetIsConnected(bool newValue) {
			lock(syncLock) {
				if(isConnected != newValue) {
					isConnected = newValue;
					return true;
				}
				return false;
			}
		}

		static void OnChanging() {
			Log.Debug("USB state changing");
			// Dialog is shown in OnConnected method
		}

		static void OnConnected() {
			Log.Debug("USB connected");
			// Acts only on the change from false to true, so repeated connected broadcasts do not
			// show the dialog again.
			if(SetIsConnected(true)) {
				AppModel.SavingEnabled = false;
				UsbBroadcastReceiver.ShowDialog();
				ZennorioActivity.ShowUsbDialogOnActivityChange = true;
			}
		}

		static void OnDisconnected() {
			Log.Debug("USB disconnected");
			SetIsConnected(false);
			AppModel.SavingEnabled = true;
			UsbBroadcastReceiver.HideDialog();
			ZennorioActivity.ShowUsbDialogOnActivityChange = false;
		}

		static readonly object syncLock = new object();
		static bool isInitialized = false;
		static bool isConnected = false;
	}
}
