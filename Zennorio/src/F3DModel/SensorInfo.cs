namespace Zennorio.F3DModel
{
    /// <summary>
    /// What the readings of a layer tell about one tapped sensor.
    /// </summary>
    public sealed class SensorInfo
    {
        private readonly double maxRelativeDeviation;

        internal SensorInfo(int numTaps, double maxRelativeDeviation)
        {
            NumTaps = numTaps;
            this.maxRelativeDeviation = maxRelativeDeviation;
        }

        /// <summary>
        /// The number of readings in which this sensor was tapped.
        /// </summary>
        public int NumTaps { get; }

        /// <summary>
        /// True when the times measured by some other sensor spread more than the threshold: their
        /// standard deviation exceeds relTimeErrorThreshold percent of their mean.
        /// </summary>
        public bool HasTooHighDeviation(double relTimeErrorThreshold)
        {
            return maxRelativeDeviation > relTimeErrorThreshold;
        }
    }
}
