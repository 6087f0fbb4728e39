/*
 * Holds one row of per-sensor readings, indexed from zero by sensor. The row is filled either from
 * a flat reading list or from box measurements, then padded with nulls to at least sensorCount
 * entries. Afterwards it looks for the single sensor whose reading is exactly zero and records
 * that sensor's 1-based ID, or -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mechanical.Collections;
using Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;

namespace Zennorio.SerialPort.Zennorio3D
{
	public sealed class F3DTimeRow : Wrapper<TimeSpan?>
	{
		/// <summary>
		/// A 1-based sensor ID, or -1 when no reading or more than one reading is zero.
		/// </summary>
		private readonly int tappedSensorID;

		public F3DTimeRow(IList<TimeSpan?> readings, int sensorCount) : base()
		{
			if (readings.NullOrEmpty())
			{
				throw new ArgumentException("Readings null or empty!").Store("readings", readings);
			}
			// Readings beyond sensorCount are kept, because the list is padded but never
			// truncated.
			if ((readings.Count % 2) == 1) // odd
			{
				throw new ArgumentException("The number of readings must be even!").Store("numReadings", readings.Count);
			}
			if (!F3DReader.IsValidSensorCount(sensorCount))
			{ throw new ArgumentException("Invalid sensor count!").Store("sensorCount", sensorCount); }

			for (int i = 0; i < readings.Count; ++i)
				Items.Add(readings[i]);

			if (Items.Count < sensorCount)
				Set(sensorCount - 1, null);	// Prolong the list to sensorCount.

			this.tappedSensorID = this.FindTappedSensor();
			if (tappedSensorID != -1)
				this.tappedSensorID += 1;
		}

		public F3DTimeRow(IList<F3DRawData> readings, int sensorCount) : base()
		{
			if (readings.NullOrEmpty())
			{
				throw new ArgumentException("Readings null or empty!").Store("readings", readings);
			}
			if (!F3DReader.IsValidSensorCount(sensorCount))
			{ throw new ArgumentException("Invalid sensor count!").Store("sensorCount", sensorCount); }

			for (int i = 0; i < readings.Count; ++i)
			{
				F3DRawData measurement = readings[i];
				// A box's two readings go to slots ID1-1 and ID2-1, so box 2 fills slots 4 and 5.
				// Set grows the list as needed, which lets boxes arrive in any order: missing
				// boxes leave nulls, and a repeated box overwrites earlier values.
				Set(measurement.ID1 - 1, measurement.Measurement1);
				Set(measurement.ID2 - 1, measurement.Measurement2);
			}

			if (Items.Count < sensorCount)
				Set(sensorCount - 1, null);	// Prolong the list to sensorCount.

			this.tappedSensorID = this.FindTappedSensor();
			if (tappedSensorID != -1)
				this.tappedSensorID += 1;
		}

		/// <summary>
		/// Appends nulls until the index exists, then writes the value. For example, with 3 items,
		/// Set(5, x) adds 3 nulls and stores x at slot 5.
		/// </summary>
		private void Set(int index, TimeSpan? value)
		{
			// Note: Constructor uses this method to prolong the list to sensorCount
			while (Items.Count <= index)
				Items.Add(null);
			Items[index] = value;
		}

		/// <summary>
		/// Returns the zero-based index only when exactly one reading equals zero. For example,
		/// zeros at slots 2 and 7 give -1.
		/// </summary>
		private int FindTappedSensor()
		{
			int index = -1;
			int foundCount = 0;
			for (int i = 0; i < Items.Count; ++i)
			{
				TimeSpan? value = this.Items[i];
				if (value != null && value == TimeSpan.Zero)
				{
					index = i;
					foundCount++;
				}
			}
			if (foundCount != 1)
				return -1;
			return index;
		}

		public int TappedSensorID
		{
			get { return tappedSensorID; }
		}

		/// <summary>
		/// Joins the formatted readings with "; ", and null readings show the missing-sensor
		/// marker.
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (TimeSpan? item in this)
			{
				if (sb.Length != 0) { sb.Append("; "); }
				sb.Append(F3DRawData.ToString(item));
			}
			return sb.ToString();
		}
	}
}
