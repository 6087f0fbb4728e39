using System;
using Zennorio.F3DModel.Evaluation;
using Zennorio.F3DModel.Evaluation.EN1991;
using Zennorio.F3DModel.Evaluation.Uniform;

namespace WindLoad
{
    /// <summary>
    /// Wind load of one made-up tree: trunk diameters at three heights, crown from 6 m to 16 m.
    /// </summary>
    public static class Program
    {
        private const double CrownBottomHeightInMeters = 6;
        private const double MomentumHeightInMeters = 1;

        public static void Main()
        {
            // Heights and diameters are paired by position: 0.6 m at 1 m, 0.5 m at 3 m, 0.45 m at
            // 5 m.
            var trunk = new TrunkAreaCalculator(new[] { 1.0, 3.0, 5.0 }, new[] { 0.6, 0.5, 0.45 }, CrownBottomHeightInMeters);

            var uniform = new UniformWindModel { TrunkAreaCalculator = trunk };
            uniform.TrySetDragFactor(0.25);
            uniform.TrySetWindVelocityInMeterPerSeconds(30);
            // The manual crown centre at 11 m is the middle of the 6 m to 16 m crown.
            uniform.SetCrownModel(new ManualCrownModel { CrownAreaInSquareMeters = 60, CrownCenterHeightInMeters = 11 });
            Print("Uniform, manual crown 60 m² at 11 m, 30 m/s", uniform);

            var en1991 = new EN1991WindModel { TrunkAreaCalculator = trunk };
            en1991.TrySetDragFactor(0.25);
            en1991.TrySetBasicWindVelocityInMeterPerSeconds(25);
            en1991.TrySetTerrain(TerrainCategory.Village);
            en1991.SetCrownModel(new EN1991CalculatorCrownModel
            {
                CrownShape = CalculatorCrownShape.Ellipse, WidthInMeters = 8, HeightInMeters = 10, CrownBottomHeightInMeters = CrownBottomHeightInMeters
            });
            Print("EN1991, ellipse crown 8 m x 10 m, village terrain, 25 m/s", en1991);
        }

        private static void Print(string title, IWindModel windModel)
        {
            // The force and its height come from one call, and the momentum at 1 m is asked for
            // separately.
            windModel.CalculateWindForce(out var forceInNewtons, out var heightInMeters);
            Console.WriteLine(title);
            Console.WriteLine("  wind force {0:F0} N at {1:F2} m, momentum at {2} m: {3:F0} Nm",
                forceInNewtons, heightInMeters, MomentumHeightInMeters, windModel.CalculateMomentum(MomentumHeightInMeters));
        }
    }
}
