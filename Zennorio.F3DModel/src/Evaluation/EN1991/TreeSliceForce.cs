/*
 * Holds one immutable slice result: its bottom, top and center heights, the wind force on it, and
 * whether it belongs to the trunk or the crown.
 */
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Evaluation.EN1991
{
	/// <summary>
	/// default(TreeSliceForce) skips the constructor and holds all zeros, so these checks only
	/// cover instances built through it.
	/// </summary>
	public struct TreeSliceForce
	{
		//We store the size and center of the slice, the wind force and if it is the trunk or crown slice

		internal TreeSliceForce(double bottomHeightInMeters, double topHeightInMeters, double centerHeightInMeters,
			double forceInNewtons, bool isTrunkSlice)
		{
			// Only the bottom may be zero, as the lowest slice starts at the ground; top, center
			// and force must be strictly positive, so a zero-force slice throws rather than being
			// stored.
			StaticalAnalysis.ThrowIfInfinityNaNOrNegative(nameof(bottomHeightInMeters), bottomHeightInMeters);
			StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(topHeightInMeters), topHeightInMeters);
			StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(centerHeightInMeters), centerHeightInMeters);
			StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(forceInNewtons), forceInNewtons);

			this.bottomHeightInMeters = bottomHeightInMeters;
			this.topHeightInMeters = topHeightInMeters;
			this.centerHeightInMeters = centerHeightInMeters;
			this.forceInNewtons = forceInNewtons;
			this.isTrunkSlice = isTrunkSlice;
		}
 
		private readonly double bottomHeightInMeters;
		public double BottomHeightInMeters => bottomHeightInMeters;
		
		private readonly double topHeightInMeters;
		public double TopHeightInMeters => topHeightInMeters;

		private readonly double centerHeightInMeters;
		public double CenterHeightInMeters => centerHeightInMeters;

		private readonly double forceInNewtons;
		public double ForceInNewtons => forceInNewtons;
		
		private readonly bool isTrunkSlice;
		public bool IsTrunkSlice => isTrunkSlice;
	}
}
