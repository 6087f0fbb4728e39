using Mechanical.Conditions;
using System;

namespace Zennorio.F3DModel
{
	/// <summary>
	/// Represents the project options to use in all subviews.
	/// </summary>
	public class ProjectOptions
	{
		/// <summary>
		/// The arguments are minT0, maxT0, maxVelocityMps, autoFilterLimit, minGoodRowCount and
		/// relTimeErrorThreshold, in that order.
		/// </summary>
		public static readonly ProjectOptions Default = new ProjectOptions(
			20,
			35,
			3000,
			20,
			3,
			5);

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		/// <param name="minT0"></param>
		/// <param name="maxT0"></param>
		/// <param name="maxVelocityMps"></param>
		/// <param name="autoFilterLimit"></param>
		/// <param name="minGoodRowCount"></param>
		/// <param name="relTimeErrorThreshold"></param>
		public ProjectOptions(int minT0, int maxT0, int maxVelocityMps, int autoFilterLimit, int minGoodRowCount, int relTimeErrorThreshold)
		{
			// Only the T0 range and the velocity are checked; the last three values are stored as
			// given.
			if (minT0 < 0)
				throw new ArgumentOutOfRangeException(nameof(minT0));
			if (maxT0 <= 0)
				throw new ArgumentOutOfRangeException(nameof(maxT0));
			// An empty range is rejected, so MinT0 is always strictly below MaxT0.
			if (minT0 >= maxT0)
				throw new ArgumentException("Invalid min/max T0");
			if (maxVelocityMps <= 0)
				throw new ArgumentOutOfRangeException(nameof(maxVelocityMps));

			this.MinT0 = minT0;
			this.MaxT0 = maxT0;
			this.MaxVelocityMps = maxVelocityMps;
			this.AutoFilterLimit = autoFilterLimit;
			this.MinGoodRowCount = minGoodRowCount;
			this.RelTimeErrorThreshold = relTimeErrorThreshold;
		}

		/// <summary>
		/// Gets the minimal T0.
		/// </summary>
		public int MinT0 { get; }
		/// <summary>
		/// Gets the maximal T0.
		/// </summary>
		public int MaxT0 { get; }
		/// <summary>
		/// Gets the maximal velocity in meters per second.
		/// </summary>
		public int MaxVelocityMps { get; }
		/// <summary>
		/// The filter level for the Zennorio filter button.
		/// </summary>
		public int AutoFilterLimit { get; }
		/// <summary>
		/// Minimal measurement row number.
		/// </summary>
		public int MinGoodRowCount { get; }

		/// <summary>
		/// Gets the maximal number of invalid measurements. (If this number is reached then the measurement will be restarted.)
		/// </summary>
		public int InvalidMeasurementLimit
		{
			get
			{
				// 28 only for exactly 20, 35 and 6000; any other set, including Default with 3000,
				// gives 35.
				return (this.MinT0 == 20 && this.MaxT0 == 35 && this.MaxVelocityMps == 6000)
					? 28
					: 35;
			}
		}

		/// <summary>
		/// Gets the percentage value of the threshold for unmeasured time.
		/// </summary>
		public int RelTimeErrorThreshold { get; }
	}
}
