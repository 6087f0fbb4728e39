/*
 * Represents one parsed device line as either a sensor-box measurement or a metadata record. The
 * factory methods decide which it is: FromMetadata sets Metadata, and FromMeasurement stores a box
 * ID with up to two microsecond readings. The measurement getters throw when the value holds
 * metadata. The static helpers convert between microseconds and TimeSpan and format readings,
 * showing a missing reading as the missing-sensor marker.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Zennorio3D
{
	public struct F3DRawData
	{
		internal const string MissingSensorIndicator = "NO";

		#region Public Data

		/// <summary>
		/// True for readings from 1 to 30 microseconds inclusive; zero is excluded. For example, 30
		/// µs gives true, while 31 µs and 0 µs give false.
		/// </summary>
		public static bool IsNoisySensorMeasurement(TimeSpan measurement)
		{
			return FromMicroseconds(1) <= measurement && measurement <= FromMicroseconds(30);
		}

		#endregion

		#region Instance Data

		private readonly int _boxID;
		private readonly TimeSpan? _measurement1;
		private readonly TimeSpan? _measurement2;
		
		/// <summary>
		/// Decided only by Metadata: FromMetadata always sets it and FromMeasurement never does.
		/// </summary>
		public bool IsXmlOrMetadataLine { get { return Metadata != null; } }

		private F3DRawData(int boxID, int? microseconds1, int? microseconds2, F3DMetadata? metadata)
		{
			_boxID = boxID;
			_measurement1 = FromMicroseconds(microseconds1);
			_measurement2 = FromMicroseconds(microseconds2);
			Metadata = metadata;
		}

		/// <summary>
		/// Box ID and readings must be non-negative, while null readings are allowed and stay null.
		/// Every exception stores boxID for context.
		/// </summary>
		public static F3DRawData FromMeasurement(int boxID, int? microseconds1, int? microseconds2)
		{
			if (boxID < 0) throw new ArgumentOutOfRangeException().Store("boxID", boxID);
			if (microseconds1 != null && microseconds1.Value < 0) { throw new ArgumentOutOfRangeException().Store("boxID", boxID).Store("microseconds1", microseconds1.Value); }
			if (microseconds2 != null && microseconds2.Value < 0) { throw new ArgumentOutOfRangeException().Store("boxID", boxID).Store("microseconds2", microseconds2.Value); }
			return new F3DRawData(boxID, microseconds1, microseconds2, null);
		}

		public static F3DRawData FromMeasurement(int boxID) => FromMeasurement(boxID, null, null);

		public static F3DRawData FromMetadata(F3DMetadata metadata)
		{
			// The -1 box ID cannot be read back, because BoxID and the other measurement getters
			// throw for metadata lines.
			return new F3DRawData(-1, null, null, metadata);
		}

		private void ThrowIfXmlOrMetadataLine([CallerFilePath] string filePath = "", [CallerMemberName] string memberName = "", [CallerLineNumber] int lineNumber = 0)
		{
			if (this.IsXmlOrMetadataLine)
			{
				throw new InvalidOperationException("This is an \"XML\" or metadata line!").StoreFileLine(filePath, memberName, lineNumber);
			}
		}
		public int BoxID
		{
			get
			{
				ThrowIfXmlOrMetadataLine();
				return _boxID;
			}
		}

		public TimeSpan? Measurement1
		{
			get
			{
				ThrowIfXmlOrMetadataLine();
				return _measurement1;
			}
		}

		public TimeSpan? Measurement2
		{
			get
			{
				ThrowIfXmlOrMetadataLine();
				return _measurement2;
			}
		}

		/// <summary>
		/// Each box carries two sensors numbered from 1: box 0 maps to sensors 1 and 2, and box 3
		/// maps to 7 and 8. F3DTimeRow subtracts 1 to get zero-based slots.
		/// </summary>
		public int ID1
		{
			get
			{
				ThrowIfXmlOrMetadataLine();
				return _boxID * 2 + 1;
			}
		}

		public int ID2
		{
			get
			{
				ThrowIfXmlOrMetadataLine();
				return _boxID * 2 + 2;
			}
		}

		public F3DMetadata? Metadata { get; }

		#endregion

		#region Debug Helper Functions

		/// <summary>
		/// Measurement1 and Measurement2 are read only in the non-metadata branch, so their guard
		/// cannot throw here.
		/// </summary>
		public override string ToString()
		{
			if (this.Metadata != null)
			{
				return string.Format("Metadata: {0}", this.Metadata.Value);
			}
			else
			{
				string m1 = ToString(this.Measurement1);
				string m2 = ToString(this.Measurement2);
				return string.Format("Measurement boxID {0}: {1} {2}", this._boxID, m1, m2);
			}
		}

		#endregion

		#region Unit Conversion

		/// <summary>
		/// Using the long multiplier keeps large microsecond counts from overflowing int. For
		/// example, 25 µs becomes 250 ticks.
		/// </summary>
		public static TimeSpan FromMicroseconds(int microseconds)
		{
			// NOTE: A TimeSpan has 10 *ticks* per microsecond.
			long ticks = microseconds * 10L;
			return new TimeSpan(ticks);
		}
		public static int ToMicroseconds(TimeSpan value)
		{
			// Integer division drops sub-microsecond ticks, so 255 ticks gives 25.
			return (int)(value.Ticks / 10L);
		}

		public static TimeSpan? FromMicroseconds(int? microseconds)
		{
			return microseconds == null ? null : (TimeSpan?)FromMicroseconds(microseconds.Value);
		}
		public static int? ToMicroseconds(TimeSpan? value)
		{
			return value == null ? null : (int?)ToMicroseconds(value.Value);
		}

		public static string ToString(int? microseconds)
		{
			// A null reading becomes two spaces plus the marker, which is four characters and so
			// lines up with the zero-padded four-digit width. For example, 7 gives "0007", while
			// 12345 keeps all five digits.
			return microseconds == null ? "  " + MissingSensorIndicator : microseconds.Value.ToString("0000", CultureInfo.InvariantCulture);
		}
		public static string ToString(TimeSpan? value)
		{
			return ToString(ToMicroseconds(value));
		}

		#endregion
	}

}
