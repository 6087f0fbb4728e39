// Stand-in for Android.Bluetooth (BluetoothAdapter, BluetoothDevice, BluetoothSocket): paired devices come from the setting BLUETOOTH, a socket is a TCP connection to the device's 127.0.0.1:port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Android.Content;
using AndroidHost;
using Java.Util;

namespace Android.Bluetooth {

	public sealed class BluetoothAdapter : Java.Lang.Object {

		public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";
		public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";

		private static volatile bool discovering;

		private BluetoothAdapter() {
		}

		/// <summary>
		/// This makes a new adapter on each call, unlike Android's single default adapter; the
		/// static discovery flag keeps them all in step.
		/// </summary>
		public static BluetoothAdapter DefaultAdapter => new BluetoothAdapter();

		public bool IsEnabled => Settings.Get("BLUETOOTH_ON", "1") != "0";

		public bool Enable() {
			// The adapter is on at once, while on Android Enable only starts switching on and the
			// state changes later.
			Settings.Set("BLUETOOTH_ON", "1");
			return true;
		}

		public bool IsDiscovering => discovering;

		// "Name=127.0.0.1:port;Other=127.0.0.1:port2"; none while the adapter is off
		public ICollection<BluetoothDevice> BondedDevices {
			get {
				if( !IsEnabled )
					return new List<BluetoothDevice>();
				return (Settings.Get("BLUETOOTH") ?? string.Empty)
					.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
					.Select(item => item.Split('=', 2))
					.Select(pair => new BluetoothDevice(pair.Length == 2 ? pair[0] : null, pair[pair.Length - 1]))
					.ToList();
			}
		}

		// every paired device is found, one broadcast each until discovery is cancelled, then discovery finishes
		public bool StartDiscovery() {
			if( !IsEnabled )
				return false;
			discovering = true;
			var devices = BondedDevices.ToList();
			void step(int index) {
				if( discovering && index < devices.Count ) {
					Device.Broadcast(new Intent(BluetoothDevice.ActionFound).PutExtra(BluetoothDevice.ExtraDevice, devices[index]));
					Device.Post(() => step(index + 1));
				} else {
					discovering = false;
					Device.Broadcast(new Intent(ActionDiscoveryFinished));
				}
			}
			Device.Post(() => step(0));
			return true;
		}

		public bool CancelDiscovery() {
			discovering = false;
			return IsEnabled;
		}
	}

	public enum Bond {
		None = 10,
		Bonding = 11,
		Bonded = 12
	}

	public sealed class BluetoothDevice : Java.Lang.Object, Android.OS.IParcelable {

		public const string ActionFound = "android.bluetooth.device.action.FOUND";
		public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

		internal BluetoothDevice(string name, string address) {
			Name = name;
			Address = address;
		}

		public string Name { get; }

		public string Address { get; }

		public Bond BondState => BluetoothAdapter.DefaultAdapter.BondedDevices.Any(d => d.Address == Address) ? Bond.Bonded : Bond.None;

		public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this);

		public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(this);

		public override string ToString() => Address;
	}

	public sealed class BluetoothSocket : Java.Lang.Object {

		private readonly BluetoothDevice device;
		private TcpClient client;
		private Stream stream;

		internal BluetoothSocket(BluetoothDevice device) {
			this.device = device;
		}

		public bool IsConnected => client?.Connected == true;

		public void Connect() {
			if( !BluetoothAdapter.DefaultAdapter.IsEnabled )
				throw new IOException("Bluetooth is off");
			int colon = device.Address.LastIndexOf(':');
			try {
				client = new TcpClient();
				client.Connect(device.Address.Substring(0, colon), int.Parse(device.Address.Substring(colon + 1)));
				stream = client.GetStream();
			} catch( Exception ex ) when( ex is SocketException || ex is FormatException || ex is ArgumentException ) {
				client?.Dispose();
				client = null;
				throw new IOException("read failed, socket might closed or timeout", ex);
			}
		}

		public Stream InputStream => stream ?? throw new IOException("socket not connected");

		public Stream OutputStream => stream ?? throw new IOException("socket not connected");

		public void Close() {
			stream?.Dispose();
			client?.Dispose();
		}

		protected override void Dispose(bool disposing) {
			if( disposing )
				Close();
		}
	}
}
