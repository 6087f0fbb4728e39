namespace Zennorio.F3DModel.Evaluation.Uniform
{
    /// <summary>
    /// Crown given directly as an area and a center height. It has no shape, so the total area is
    /// whatever was entered.
    /// </summary>
    public class ManualCrownModel : ICrownModel
    {
        private double area;
        private double centerHeight;

        public double CrownAreaInSquareMeters
        {
            get => area;
            set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(area), value);
                area = value;
            }
        }

        public double CrownCenterHeightInMeters
        {
            get => centerHeight;
            set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(centerHeight), value);
                centerHeight = value;
            }
        }

        public bool TryGetTotalArea(out double areaInSquareMeters)
        {
            // Always reports success, even when the area was never set and is still zero.
            areaInSquareMeters = CrownAreaInSquareMeters;
            return true;
        }
    }
}
