/*
 * Holds a crown area and centre height entered directly, each accepted only when finite and
 * positive, and reports the area through ICrownModel.
 */
namespace Zennorio.F3DModel.Evaluation.Uniform
{
    public class ManualCrownModel : ICrownModel
    {
        private double area;
        /// <summary>
        /// UniformWindModel.SetCrownModel reads this value, and its setter there throws if the
        /// value is still zero.
        /// </summary>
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
            // Zero means the area was never set, because the setter rejects zero.
            areaInSquareMeters = CrownAreaInSquareMeters;
            return areaInSquareMeters != 0;
        }
    }
}
