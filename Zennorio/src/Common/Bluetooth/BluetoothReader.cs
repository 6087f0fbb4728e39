/*
 * Opens a serial-style connection to one Bluetooth device. OpenStream, an override of the base
 * class, creates and connects an RFCOMM socket and hands back the socket's input stream inside a
 * wrapper. It tries three ways of connecting in turn. The wrapper turns errors from reading,
 * writing and flushing into BluetoothException. Disposal closes the socket after the base class
 * has been disposed, and if no connection was ever opened the socket cleanup is skipped.
 */
using Android.Bluetooth;
using Zennorio.SerialPort;
using Java.Util;
using Mechanical.Conditions;
using Mechanical.Core;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Zennorio.Common.Bluetooth {

	public class BluetoothReader : SafeSerialStream {
		// Spp is the "SERIAL PORT PROFILE UUID"
		private static readonly UUID SerialPortProfile_UUID = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");
		private readonly BluetoothDevice btDevice;
		/// <summary>
		/// Null until OpenStream connects successfully; cleared again on dispose.
		/// </summary>
		private BluetoothSocket btSocket;


		/// <summary>
		/// Only the device is stored here; no connection is attempted until OpenStream runs.
		/// </summary>
		public BluetoothReader(BluetoothDevice device) {
			Ensure.That(device).NotNull();


			btDevice = device;
		}


		/// <summary>
		/// Base disposal runs first, and the finally block still shuts the socket down if the base
		/// throws.
		/// </summary>
		protected override void OnDispose(bool disposing) {
			try {
				base.OnDispose(disposing);
			} finally {
				if(disposing) {
					if(btSocket.NotNullReference()) {
						// Closing the output stream is optional, but recommended
						try {
							var stream = btSocket.OutputStream;
							if(stream.NotNullReference()) {
								stream.Dispose();
							}
						} catch {
							// Nope
						}

						// Since the sockets are now created directly
						// to bypass the internal socket pool, they have to be shut down
						// manually.
						try {
							btSocket.Close();
							btSocket.Dispose();
						} finally {
							// Cleared even when Close or Dispose throws, so a later dispose does
							// not try to close the same socket again.
							btSocket = null;
							stream = null;
						}
					}
				}
			}
		}


		/// <summary>
		/// The field is assigned only after a connection succeeds. Any failure, including the
		/// AggregateException from all three attempts, is rethrown as a BluetoothException with
		/// ConnectionError.
		/// </summary>
		protected override Stream OpenStream() {
			try {
				btSocket = CreateSocketAndConnect(btDevice);
				return new StreamWrapper(btSocket.InputStream);
			} catch(Exception ex) {
				throw new BluetoothException(BluetoothError.ConnectionError, ex)
					.StoreFileLine();
			}
		}


		/// <summary>
		/// Tries a secure RFCOMM socket, then an insecure one, both looked up by the serial port
		/// profile UUID. Last, it tries a socket made by calling the device's Java
		/// createRfcommSocket method through JNI. The first socket that connects is returned. If
		/// all three fail, their exceptions are thrown together in the order tried.
		/// </summary>
		private static BluetoothSocket CreateSocketAndConnect(BluetoothDevice device) {
			// Hack BluetoothDevice to Connect() without using the SDP protocol
			// https://stackoverflow.com/questions/18657427/ioexception-read-failed-socket-might-closed-bluetooth-on-android-4-3
			// https://stackoverflow.com/questions/38709060/android-bluetooth-app-crashes-passing-data-with-reflection
			// A socket whose Connect fails is closed before the next method is tried.
			BluetoothSocket socket = null;
			try {
				socket = device.CreateRfcommSocketToServiceRecord(SerialPortProfile_UUID);
				socket.Connect();
				return socket;
			} catch(Exception ex1) {
				try {
					socket?.Close();
					socket = device.CreateInsecureRfcommSocketToServiceRecord(SerialPortProfile_UUID);
					socket.Connect();
					return socket;
				} catch(Exception ex2) {
					try {
						socket?.Close();
						// Hook: BluetoothDevice.CreateRfcommSocket
						const string createRfcommSocketMethodName = "createRfcommSocket";
						// JNI signature for a method that takes one int and returns a
						// BluetoothSocket.
						const string createRfcommSocketMethodSignature = "(I)Landroid/bluetooth/BluetoothSocket;";

						var methodHandle = Android.Runtime.JNIEnv.GetMethodID(
							device.Class.Handle,
							createRfcommSocketMethodName,
							createRfcommSocketMethodSignature
						);

						var javaObject = Android.Runtime.JNIEnv.CallObjectMethod(
							device.Handle,
							methodHandle,
							new Android.Runtime.JValue(1)
						);

						// TransferLocalRef hands the returned local JNI reference to the managed
						// wrapper, which then owns and releases it.
						socket = Java.Lang.Object.GetObject<BluetoothSocket>(
							javaObject,
							Android.Runtime.JniHandleOwnership.TransferLocalRef
						);
						socket.Connect();
						return socket;
					} catch(Exception ex3) {
						socket?.Close();
						throw new AggregateException(ex1, ex2, ex3);
					}
				}
			}
		}



		/// <summary>
		/// After disposal the field is null, and every overridden member except Dispose throws
		/// ObjectDisposedException.
		/// </summary>
		private class StreamWrapper : Stream {
			private Stream stream;

			// Pass a stream for redirection
			internal StreamWrapper(Stream stream) {
				Ensure.That(stream).NotNull();

				this.stream = stream;
			}


			/// <summary>
			/// The caller-info parameters are filled in at each call site, so the stored location
			/// names the member that was used rather than this helper.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void ThrowIfDisposed(
				[CallerFilePath] string filePath = "",
				[CallerMemberName] string memberName = "",
				[CallerLineNumber] int lineNumber = 0
			) {
				if(stream == null) {
					throw new ObjectDisposedException(null)
						.StoreFileLine(filePath, memberName, lineNumber);
				}
			}


			/// <summary>
			/// The wrapped stream is closed only once; a second Dispose finds the field null and
			/// only calls the base.
			/// </summary>
			protected override void Dispose(bool disposing) {
				// Close the wrapped socket input stream
				if(disposing) {
					if(stream.NotNullReference()) {
						stream.Close();
						stream = null;
					}
				}
				base.Dispose(disposing);
			}


			// This class is used as a hook in BluetoothReader, so that 
			// all Bluetooth exceptions are converted to BluetoothException
			// and work as expected in SafeSerialStream 


			public override bool CanRead {
				get {
					ThrowIfDisposed();

					return stream.CanRead;
				}
			}

			public override bool CanSeek {
				get {
					ThrowIfDisposed();

					return stream.CanSeek;
				}
			}

			public override bool CanWrite {
				get {
					ThrowIfDisposed();

					return stream.CanWrite;
				}
			}

			/// <summary>
			/// Only Flush, Read, ReadByte, Write and WriteByte convert errors. For example, a
			/// failing Read becomes a BluetoothException with BluetoothError.Other, the context
			/// text BluetoothReader.StreamWrapper.Read, and the original as its inner exception.
			/// The capability, length, position, seek and set-length members let errors pass
			/// through unchanged.
			/// </summary>
			public override void Flush() {
				ThrowIfDisposed();

				try {
					stream.Flush();
				} catch(Exception ex) {
					ex.StoreFileLine();
					throw new BluetoothException(BluetoothError.Other, ex, nameof(BluetoothReader) + "." + nameof(StreamWrapper) + "." + nameof(Flush));
				}
			}


			public override long Length {
				get {
					ThrowIfDisposed();

					return stream.Length;
				}
			}

			public override long Position {
				get {
					ThrowIfDisposed();

					return stream.Position;
				}
				set {
					ThrowIfDisposed();

					stream.Position = value;
				}
			}


			public override int Read(byte[] buffer, int offset, int count) {
				ThrowIfDisposed();

				try {
					return stream.Read(buffer, offset, count);
				} catch(Exception ex) {
					ex.StoreFileLine();
					throw new BluetoothException(BluetoothError.Other, ex, nameof(BluetoothReader) + "." + nameof(StreamWrapper) + "." + nameof(Read));
				}
			}

			public override int ReadByte() {
				ThrowIfDisposed();

				try {
					return stream.ReadByte();
				} catch(Exception ex) {
					ex.StoreFileLine();
					throw new BluetoothException(BluetoothError.Other, ex, nameof(BluetoothReader) + "." + nameof(StreamWrapper) + "." + nameof(ReadByte));
				}
			}


			public override long Seek(long offset, SeekOrigin origin) {
				ThrowIfDisposed();

				return stream.Seek(offset, origin);
			}


			public override void SetLength(long value) {
				ThrowIfDisposed();

				stream.SetLength(value);
			}


			public override void Write(byte[] buffer, int offset, int count) {
				ThrowIfDisposed();

				try {
					stream.Write(buffer, offset, count);
				} catch(Exception ex) {
					ex.StoreFileLine();
					throw new BluetoothException(BluetoothError.Other, ex, nameof(BluetoothReader) + "." + nameof(StreamWrapper) + "." + nameof(Write));
				}
			}

			public override void WriteByte(byte value) {
				ThrowIfDisposed();

				try {
					stream.WriteByte(value);
				} catch(Exception ex) {
					ex.StoreFileLine();
					throw new BluetoothException(BluetoothError.Other, ex, nameof(BluetoothReader) + "." + nameof(StreamWrapper) + "." + nameof(WriteByte));
				}
			}
		}
	}

}
