using Android.Bluetooth;
using Android.Content;
using Android.OS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mechanical.Conditions;
using Mechanical.Core;


namespace Zennorio.Common.Bluetooth {

	/// <summary>
	/// Wraps one Bluetooth adapter handle; the adapter, the enabling task and the search task are
	/// all guarded by syncLock.
	/// </summary>
	public class BluetoothDiscoveryHelper : DisposableObject {
		private BluetoothAdapter btAdapter;
		private TaskCompletionSource<object> btEnablingTaskSource;
		private BtDiscoveryReceiver btDeviceReceiver;
		private TaskCompletionSource<List<BluetoothDevice>> btSearchTaskSource;


		private readonly object syncLock = new object();


		public BluetoothDiscoveryHelper() {
			
		}

		protected override void OnDispose(bool disposing) {
			if(disposing) {
				lock(syncLock) {
					// Unblock the enabling task, if it exists
					try {
						// Completes a pending enable request so that nobody awaiting
						// TurnAdapterOnAsync is left waiting after disposal.
						btEnablingTaskSource?.TrySetResult(null);
					} catch {
						// Nope
					}
					btEnablingTaskSource = null;

					if(btAdapter.NotNullReference()) {
						btAdapter.Dispose();
						btAdapter = null;
					}
				}
			}
			base.OnDispose(disposing);
		}

		/// <summary>
		/// Asks for scan and connect permissions only on SDK 31 and above; older versions report
		/// success without asking.
		/// </summary>
		private async Task<bool> TryGetBluetoothPermissionAndroid12Async() {
			// request runtime permissions ......................................................................

#pragma warning disable CS0618  // Type or member is obsolete
			if(Build.VERSION.SdkInt >= BuildVersionCodes.S) {
				if(await Xamarin.Essentials.Permissions.CheckStatusAsync<BluetoothPermissionAndroid12>() == Xamarin.Essentials.PermissionStatus.Granted) {
					return true;
				}
				
				return await Xamarin.Essentials.Permissions.RequestAsync<BluetoothPermissionAndroid12>() == Xamarin.Essentials.PermissionStatus.Granted;
			}
#pragma warning restore CS0618  // Type or member is obsolete
			return true;
		}


		/// <summary>
		/// Opens the system enable dialog; the task completes on Ok and faults with
		/// AdapterIsNotTurnedOn on any other result.
		/// </summary>
		private Task EnableAdapterAsync() {
			var tsc = new TaskCompletionSource<object>();
			lock(syncLock) {
				btEnablingTaskSource = tsc;
			}

			var enableBtIntent = new Intent(BluetoothAdapter.ActionRequestEnable);
			try {
				((ZennorioActivity)ZennorioApp.CurrentActivity).StartActivityForResult(enableBtIntent, (resultCode, data) => {
					// If there is nothing to handle, exit
					if(IsDisposed) {
						// After disposal the task was already completed by OnDispose, so the
						// result is dropped.
						return;
					}

					lock(syncLock) {
						btEnablingTaskSource = null;
					}

					// If the user turned the adapter on
					if(resultCode == Android.App.Result.Ok) {
						tsc.TrySetResult(null);
					} else {
						// Nope, it turned out to be an error
						tsc.TrySetException(
							new BluetoothException(BluetoothError.AdapterIsNotTurnedOn)
								.StoreFileLine()
						);
					}
				});
			} catch {
				// If the dialog could not be started, the task is completed before the exception
				// is rethrown, so it is never left pending.
				tsc.TrySetResult(null);
				throw;
			}
			return tsc.Task;
		}


		/// <summary>
		/// Order matters: the adapter handle is needed before the IsEnabled check, and the
		/// permissions are needed before the enable dialog.
		/// </summary>
		public async Task TurnAdapterOnAsync() {
			Ensure.That(this).NotDisposed();


			lock(syncLock) {
				// Get BT adapter handle if it has not been acquired yet
				if(btAdapter == null) {
					try {
						btAdapter = BluetoothAdapter.DefaultAdapter;
					} catch(Exception ex) {
						throw new BluetoothException(BluetoothError.Other, ex, "BluetoothAdapter.DefaultAdapter")
							.StoreFileLine();
					}
				}
				// DefaultAdapter returns null on devices without Bluetooth.
				if(btAdapter == null) {
					throw new BluetoothException(BluetoothError.NoBluetoothSupport)
						.StoreFileLine();
				}
			}


			// Initiate permission acquisition
			if(!await TryGetBluetoothPermissionAndroid12Async()) {
				throw new BluetoothException(BluetoothError.PermissionDenied)
					.StoreFileLine();
			}


			// Exit if the adapter is already on
			lock(syncLock) {
				// Returning here means no dialog is shown when the adapter is already on.
				if(btAdapter.IsEnabled) {
					return;
				}
			}

			await EnableAdapterAsync();
		}



		/// <summary>
		/// This needs TurnAdapterOnAsync to have run first; otherwise btAdapter is still null.
		/// </summary>
		public Mechanical.Collections.ReadOnlyCollection.Wrapper<BluetoothDevice> PairedDevices {
			get {
				Ensure.That(this).NotDisposed();

				lock(syncLock) {
					return new Mechanical.Collections.ReadOnlyCollection.Wrapper<BluetoothDevice>(
						btAdapter.BondedDevices
					);
				}
			}
		}


		/// <summary>
		/// Completes with every device found, possibly early, once a name matches
		/// isTargetDeviceName.
		/// </summary>
		public Task<List<BluetoothDevice>> FindAllDevices(Func<string, bool> isTargetDeviceName) {
			Ensure.That(this).NotDisposed();


			var tsc = new TaskCompletionSource<List<BluetoothDevice>>();
			lock(syncLock) {
				// A search still running is finished first, so its receiver is unregistered and
				// its task completes with what it found.
				CancelDiscovery();

				// Subscription to the receiver
				btDeviceReceiver = new BtDiscoveryReceiver(this, isTargetDeviceName);
				btSearchTaskSource = tsc;

				// Initiate a device discovery
				IntentFilter filter = new IntentFilter(BluetoothDevice.ActionFound);
				// One receiver is registered for both actions, so it also hears the end of
				// discovery.
				ZennorioApp.CurrentActivity.RegisterReceiver(btDeviceReceiver, filter);

				filter = new IntentFilter(BluetoothAdapter.ActionDiscoveryFinished);
				ZennorioApp.CurrentActivity.RegisterReceiver(btDeviceReceiver, filter);

				// StartDiscovery() can throw an exception, but it SHOULD NOT
				if(
					!btAdapter.StartDiscovery()
				) {
					// When discovery fails to start, the task still completes, with an empty list.
					CancelDiscovery();
				}
			}

			return tsc.Task;
		}


		public void CancelDiscovery() {
			lock(syncLock) {
				// Signal that the search is being terminated
				btDeviceReceiver?.Cancel();
			}
		}


		/// <summary>
		/// Completes the search exactly once; later calls find btSearchTaskSource null and return.
		/// </summary>
		private void OnBluetoothDiscoveryFinished(List<BluetoothDevice> devices, Exception ex) {
			lock(syncLock) {
				// It seems this method can be called multiple times (for example, if StartDiscovery fails)
				if(btSearchTaskSource == null) {
					return;
				}

				// IMPORTANT: after StartDiscovery, it is necessary to CancelDiscovery,
				// otherwise the device will not be able to Connect
				try {
					btAdapter.CancelDiscovery();
				} catch(Exception ex2) {
					Log.Warn("Exception from btAdapter.CancelDiscovery.", ex2);
				}

				// If there is a receiver that reacts to this, cancel it
				ZennorioApp.CurrentActivity.UnregisterReceiver(btDeviceReceiver);
				btDeviceReceiver = null;

				// Complete the search task based on the data obtained
				if(ex.NotNullReference()) {
					// SetException and SetResult throw on a second completion; the null check
					// above prevents that.
					btSearchTaskSource.SetException(ex);
				} else {
					btSearchTaskSource.SetResult(devices);
				}
				btSearchTaskSource = null;
			}
		}


		class BluetoothPermissionAndroid12 : Xamarin.Essentials.Permissions.BasePlatformPermission {
			public override (string androidPermission, bool isRuntime)[] RequiredPermissions {
				get {
					var list = new List<(string androidPermission, bool isRuntime)>();
					list.Add(("android.permission.BLUETOOTH_SCAN", isRuntime: true));
					list.Add(("android.permission.BLUETOOTH_CONNECT", isRuntime: true));
					return list.ToArray();
				}
			}
		}


		// see https://developer.xamarin.com/api/type/Android.Bluetooth.BluetoothAdapter/
		// Here we will have devices that have not yet been paired,
		// this class is designed to catch broadcast
		private class BtDiscoveryReceiver : BroadcastReceiver {
			private readonly BluetoothDiscoveryHelper parent;
			private readonly Dictionary<string, BluetoothDevice> devices;
			private readonly Func<string, bool> isTargetDeviceName;


			public BtDiscoveryReceiver(BluetoothDiscoveryHelper parent, Func<string, bool> isGoodName) {
				Ensure.That(parent).NotNull();

				this.parent = parent;

				// Devices are keyed by hardware address, so a device reported several times keeps
				// a single entry.
				devices = new Dictionary<string, BluetoothDevice>(
					StringComparer.Ordinal
				);

				isTargetDeviceName = isGoodName ?? throw new ArgumentNullException(nameof(isGoodName));
			}

			/// <summary>
			/// A failing name predicate counts as "not the target" rather than aborting the search.
			/// </summary>
			private bool IsTarget(BluetoothDevice device) {
				try {
					string name = device?.Name;
					if(string.IsNullOrEmpty(name)) {
						return false;
					}

					return isTargetDeviceName(name);
				} catch {
					return false;
				}
			}

			private bool HasTarget() {
				foreach(var d in devices.Values) {
					if(IsTarget(d)) {
						return true;
					}
				}
				return false;
			}


			/// <summary>
			/// A named entry is never replaced by an unnamed one. For example, old "X" and new null
			/// gives old; old null and new "Y" gives new.
			/// </summary>
			private static BluetoothDevice ChooseDeviceToKeep(BluetoothDevice oldDevice, BluetoothDevice newDevice) {
				if(oldDevice == null) {
					return newDevice;
				}
				if(newDevice == null) {
					return oldDevice;
				}

				string oldName = oldDevice.Name;
				string newName = newDevice.Name;

				// If the old device has no name, discard it
				// and replace it with a new device (which may or may not have a name)
				if(string.IsNullOrEmpty(oldName)) {
					return newDevice;
				}

				// If the old device has a name, but the new one does not,
				// keep the old device
				if(string.IsNullOrEmpty(newName)) {
					return oldDevice;
				}


				// Otherwise, by default, we use the new info
				return newDevice;
			}

			public override void OnReceive(Context context, Intent intent) {
				try {
					// If a new device has been found
					if(string.Equals(intent.Action, BluetoothDevice.ActionFound, StringComparison.Ordinal)) {
						var newDevice = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);

						devices.TryGetValue(
							newDevice.Address,
							out var oldDevice
						);


						devices[newDevice.Address] = ChooseDeviceToKeep(oldDevice, newDevice);

						// If we find our target device, cancel the search prematurely
						if(HasTarget()) {
							Cancel();
						}
					} else

					// Or the search is finished
					if(string.Equals(intent.Action, BluetoothAdapter.ActionDiscoveryFinished)) {
						Cancel();
					}
				} catch(Exception ex) {
					// Any failure ends the whole search with this exception.
					parent.OnBluetoothDiscoveryFinished(null, ex);
				}
			}


			public void Cancel() {
				parent.OnBluetoothDiscoveryFinished(
					// It is not documented what happens to BluetoothDevice after StartDiscovery(),
					// so we save this information via .ToList()
					devices.Values.ToList(),
					null
				);
			}
		}


	}

}
