/*
 * Turns the device's line stream into F3DBlock values. Bytes arrive through a BinaryLineReader
 * wrapped in a TimeoutReader, and each line is timestamped by the timer, optionally appended to a
 * binary log, and fed into one builder kept across Read calls. After each line, Read checks in
 * order for metadata (with or without an IN line), a repeated box ID, and the highest box ID the
 * ChannelMixer expects, popping a block at the first match. lastVoltage carries the latest voltage
 * into the next PopBlock call.
 */
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.SerialPort.Readers;
using System;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Zennorio3D
{
	public class F3DReader : ISerialPortReader<F3DBlock>, ISerialPortBase
	{
		/// <summary>
		/// Compared both against the silence after a read timeout and against the gap between the
		/// two most recent lines.
		/// </summary>
		internal static readonly TimeSpan MaxTimeoutBetweenLines = TimeSpan.FromSeconds(5);

		private readonly SerialTimer timer = SerialTimer.StartNew();

		private readonly int sensorCount;
		private readonly ChannelMixer channelMixer;
		/// <summary>
		/// Kept for the reader's lifetime, so a partial block accumulates across Read calls.
		/// </summary>
		private readonly F3DBlockBuilder builder = new F3DBlockBuilder(F3DRawDataReader.DefaultEncoding);
		/// <summary>
		/// Stays null until a block or a metadata line supplies a voltage.
		/// </summary>
		private int? lastVoltage = null;
		private readonly ISerialPortReader<byte[]> lineReader;
		private readonly string binaryLogFilePath;

		/// <summary>
		/// Accepts only even counts from 6 to 32 inclusive, for two sensors per box. For example, 6
		/// and 32 pass, while 7 and 34 fail.
		/// </summary>
		public static bool IsValidSensorCount(int value)
		{
			return 6 <= value && value <= 32 && value % 2 == 0;
		}

		/// <summary>
		/// A null or empty binaryLogPath disables raw-line logging.
		/// </summary>
		public F3DReader(IBinarySerialPortReader binaryReader, int sensorCount, ChannelMixer mixer, string binaryLogPath)
		{
			if (binaryReader == null) throw new ArgumentNullException("binaryReader");
			if (!IsValidSensorCount(sensorCount)) throw new ArgumentException("Invalid sensor count!").Store("sensorCount", sensorCount);
			this.sensorCount = sensorCount;
			this.channelMixer = mixer ?? throw new ArgumentNullException("mixer");
			this.lineReader = new TimeoutReader<byte[]>(new BinaryLineReader(binaryReader));
			this.binaryLogFilePath = binaryLogPath;
		}

		/// <summary>
		/// Attaches file and line information to the exception, then rethrows the same exception.
		/// </summary>
		public void Close()
		{
			try
			{
				this.lineReader.Close();
			}
			catch (Exception e)
			{
				e.StoreFileLine();
				throw;
			}
		}

		public bool IsOpen
		{
			get { return this.lineReader.IsOpen; }
		}

		/// <summary>
		/// Blocks until a block is ready. It returns false only when the port is closed, either
		/// because the line reader reports closed or because the port is found shut after a
		/// timeout. Timeouts by themselves never end the call.
		/// </summary>
		public bool Read(out F3DBlock data)
		{
			data = default(F3DBlock);
			F3DBlock? readData;
			byte[] readBytes;

			while (true)
			{
				try
				{
					if (!this.ReadLineBytes(out readBytes))
					{
						return false;    // Port closed.
					}
				}
				catch (TimeoutException)
				{
					try
					{
						if (!this.IsOpen)
						{
							return false;
						}

						// A silence longer than five seconds clears the builder so stale partial
						// lines are not merged with later ones. Shorter timeouts just loop and
						// keep reading.
						if (this.MaxConnectionSilenceReached())
						{
							// We timed-out waiting for a line from the device. Reset the builder.
							builder.Clear(false);
						}
					}
					catch (Exception e)
					{
						throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "TimeoutException").StoreFileLine();
					}

					// Do not return false; continue to keep reading till closed.
					continue;
				}

				// Must run before logging and parsing, because both use CurrentLineTimestamp, and
				// the later gap check reads TimeElapsedBetweenLatestLines.
				this.MarkNewLineArrival();

				// Log the raw bytes to the log file.
				this.AppendToBinarySerialLogFile(timer.CurrentLineTimestamp, readBytes);

				// Parse the line and append it to the block builder.
				AddToBlock(builder, timer.CurrentLineTimestamp, readBytes);

				try
				{
					// Check block status:
					F3DMetadata? metadata = builder.GetMetadata();
					// Metadata with an IN line yields a full block. Metadata without an IN line
					// yields a metadata-only block, saves its battery value as lastVoltage, and
					// clears the builder.
					bool hasINLine = builder.HasINLine();
					if (metadata != null && hasINLine)
					{
						// Metadata + IN: full block to return.
						data = builder.PopBlock(channelMixer, sensorCount, lastVoltage, false);
						lastVoltage = data.Voltage;
						return true;
					}
					else if (metadata != null && !hasINLine)
					{
						// Metadata + NO IN: Metadata-only block to return; memorize last voltage.
						lastVoltage = metadata.Value.Battery;
						data = F3DBlock.FromMetadataOnly(metadata.Value);

						// Clear block
						builder.Clear(false);
						return true;
					}
				}
				catch (Exception e)
				{
					throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "XMLHandling").StoreFileLine();
				}

				// Unless the builder was just cleared due to timeout, look for a full block.
				if (!this.ClearBuilderOnTimeout(builder, timer.TimeElapsedBetweenLatestLines))
				{
					// Check for full repeating xml received.
					if (this.PopBlockIfRepeatingBoxFound(builder, out readData))
					{
						// A repeated box ID ends the current cycle, so the block is popped with
						// the flag set to true.
						data = readData.Value;
						return true;
					}

					// Check for full IN block received.
					if (this.CreateBlockIfMaxBoxIdFound(builder, out readData))
					{
						data = readData.Value;
						break;
					}
				}

				// No new block from builder, continue reading.
			}

			// Reached only through the break after CreateBlockIfMaxBoxIdFound, so readData holds
			// that block.
			data = readData.Value;
			return true;
		}
		#region Read Helper Functions

		/// <summary>
		/// TimeoutException is rethrown unwrapped so the catch in Read can recognise it. Exceptions
		/// that already contain a BluetoothException also pass through unchanged. Any other
		/// exception is wrapped as a ParseError.
		/// </summary>
		private bool ReadLineBytes(out byte[] bytesRead)
		{
			try
			{
				return this.lineReader.Read(out bytesRead);
			}
			catch (TimeoutException) { throw; }
			catch (Exception e) when (Common.Bluetooth.BluetoothException.FindIn(e) != null)
			{
				throw;
			}
			catch (Exception e) when (Common.Bluetooth.BluetoothException.FindIn(e) == null)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "ReadLineBytes").StoreFileLine();
			}
		}

		/// <summary>
		/// Measures from the last line to now, unlike ClearBuilderOnTimeout, which uses the gap
		/// between the two latest lines.
		/// </summary>
		private bool MaxConnectionSilenceReached()
		{
			return timer.TimeElapsedFromLastLineToNow > MaxTimeoutBetweenLines;
		}

		private void MarkNewLineArrival()
		{
			try
			{
				this.timer.MarkNewLineArrival();
			}
			catch (Exception e)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "MarkNewLineArrival").StoreFileLine();
			}
		}

		private void AppendToBinarySerialLogFile(DateTime timestamp, byte[] rawBytes)
		{
			try
			{
				if (string.IsNullOrEmpty(this.binaryLogFilePath))
				{
					return;
				}
				BinarySerialLogFile.Append(
						this.binaryLogFilePath,
						timestamp,
						rawBytes);
			}
			catch (Exception e)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "AppendToBinarySerialLogFile").StoreFileLine();
			}
		}

		private void AddToBlock(F3DBlockBuilder builder, DateTime timestamp, byte[] rawBytes)
		{
			try
			{
				builder.AddLine(timestamp, rawBytes);
			}
			catch (Exception e)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "AddToBlock").StoreFileLine();
			}
		}

		/// <summary>
		/// A gap above five seconds means the line just added followed a long silence. The builder
		/// is then cleared (passing true, unlike the silence path), and returning true stops any
		/// block from being popped for that line.
		/// </summary>
		private bool ClearBuilderOnTimeout(F3DBlockBuilder builder, TimeSpan timeElapsedSinceLastLine)
		{
			try
			{
				if (timeElapsedSinceLastLine > MaxTimeoutBetweenLines)
				{
					builder.Clear(true);
					return true;
				}
				return false;
			}
			catch (Exception e)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "ClearBuilderOnTimeout").StoreFileLine();
			}
		} 

		private bool PopBlockIfRepeatingBoxFound(F3DBlockBuilder builder, out F3DBlock? block)
		{
			try
			{
				if (builder.HasRepeatingBoxId())
				{
					block = builder.PopBlock(channelMixer, sensorCount, lastVoltage, true);
					// Keeps the previous voltage when no voltage comes back from the pop.
					this.lastVoltage = block?.Voltage ?? lastVoltage;
					return true;
				}

				block = null;

				return false;
			}
			catch (Exception e)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "PopBlockIfRepeatingBoxFound").StoreFileLine();
			}
		}

		private bool CreateBlockIfMaxBoxIdFound(F3DBlockBuilder builder, out F3DBlock? block)
		{
			try
			{
				// When no maximum box ID is expected, this check never pops, and only the metadata
				// or repeating-box paths end a block.
				int? maxBoxId = this.channelMixer.GetMaxBoxIdExpected(sensorCount);
				if (maxBoxId != null && builder.HasBoxId((int)maxBoxId))
				{
					block = builder.PopBlock(channelMixer, sensorCount, lastVoltage, false);
					this.lastVoltage = block?.Voltage ?? lastVoltage;
					return true;
				}

				block = null;

				return false;
			}
			catch (Exception e)
			{
				throw new Common.Bluetooth.BluetoothException(Common.Bluetooth.BluetoothError.ParseError, e, "CreateBlockIfMaxBoxIdFound").StoreFileLine();
			}
		}

		#endregion
	}
}
