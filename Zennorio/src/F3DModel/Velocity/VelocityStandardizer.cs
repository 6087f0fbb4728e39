/*
 * Maps velocities linearly onto a range in which LowBound gives 0 and HighBound gives 1.
 */
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Velocity {
	class VelocityStandardizer {
		/// <summary>
		/// Mindenképp low <= high!
		/// </summary>
		public VelocityStandardizer(double low, double high) {
			Ensure.That(low).LessOrEqual(high);
			LowBound = low;
			HighBound = high;
		}

		public static VelocityStandardizer FromAutoReferenceVelocities(double min_ref_v, double max_ref_v) {
			Ensure.That(min_ref_v).IsPositive();
			Ensure.That(max_ref_v).IsPositive();
			Ensure.That(min_ref_v).Less(max_ref_v);
			// Both references are scaled by the same factor, about 1.1068; a reference of 1000
			// gives about 1106.8.
			double low = min_ref_v / 0.927 * 1.08 * 0.95;
			double high = max_ref_v / 0.927 * 1.08 * 0.95;
			return new VelocityStandardizer(low, high);
		}

		public double LowBound { get; private set; }
		public double HighBound { get; private set; }

		public double Standardize(double velocity) {
			// Equal bounds would divide by zero, so 0 is returned instead. With bounds 1000 and
			// 2000, 1500 gives 0.5; values outside the bounds are not clamped.
			if (LowBound != HighBound) {
				return (velocity - LowBound) / (HighBound - LowBound);
			}
			else {
				return 0.0;
			}
		}

	}
}
