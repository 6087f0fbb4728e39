/*
 * Checks the wind-load model on a fixed trunk profile: trunk slice areas and their centres, the
 * uniform and EN1991 wind models with their crown models, and the GPS coordinate and 2D vector
 * helpers. The wind models take a trunk calculator and a crown model. They accept drag factor,
 * velocity and terrain through Try setters that return false on refused values. They report a
 * force together with the height it acts at, and a moment about a given height.
 */
using System;
using MathNet.Numerics.LinearAlgebra;
using Xunit;
using Zennorio.F3DModel;
using Zennorio.F3DModel.Evaluation;
using Zennorio.F3DModel.Evaluation.EN1991;
using Zennorio.F3DModel.Evaluation.Uniform;
using Zennorio.F3DModel.Velocity;

namespace F3droid.Tests.F3DModel
{
    public class F3DModelTests
    {
        // A made-up tree: trunk 0.6 m wide up to 1 m, narrowing to 0.4 m at 3 m; crown from 4 m.
        static TrunkAreaCalculator Trunk() => new TrunkAreaCalculator(new[] { 3.0, 1.0 }, new[] { 0.4, 0.6 }, 4);

        [Fact]
        public void TrunkSliceAreaAndCentreFollowTheProfile()
        {
            // Over 0 to 4 m the area is 0.6 (0–1 m at 0.6) plus 1.0 (1–3 m tapering from 0.6 to
            // 0.4) plus 0.4 (3–4 m at 0.4), giving 2.0. The centre is the area-weighted height,
            // 3.633333 / 2 = 1.816667. The 2–3 m band tapers from 0.5 to 0.4, giving an area of
            // 0.45.
            var trunk = Trunk();
            Assert.Equal(0, trunk.MinHeightInMeters);
            Assert.Equal(4, trunk.MaxHeightInMeters);
            Assert.Equal(2.0, trunk.GetAreaBetween(0, 4, out var centre), 9);
            Assert.Equal(1.816667, centre, 6);
            Assert.Equal(0.45, trunk.GetAreaBetween(2, 3, out centre), 9);
            Assert.Equal(2.481481, centre, 6);
        }

        [Fact]
        public void UniformWindActsAtTheCrownCentre()
        {
            var wind = new UniformWindModel { TrunkAreaCalculator = Trunk() };
            Assert.True(wind.TrySetDragFactor(0.25));
            Assert.False(wind.TrySetDragFactor(1.5));
            // CalculateWindForce throws ArgumentException while the velocity and crown are still
            // unset; a drag factor of 1.5 is refused and 0.25 is kept.
            Assert.Throws<ArgumentException>(() => wind.CalculateWindForce(out _, out _));
            Assert.True(wind.TrySetWindVelocityInMeterPerSeconds(30));
            wind.SetCrownModel(new ManualCrownModel { CrownAreaInSquareMeters = 20, CrownCenterHeightInMeters = 8 });

            // The force is 0.25 × (20 crown + 2 trunk m²) × 1.2754 / 2 × 30². The height stays at
            // the crown centre, 8 m, so the moment about 2 m is the force times the 6 m lever.
            wind.CalculateWindForce(out var force, out var height);
            Assert.Equal(0.25 * 22 * 1.2754 / 2 * 900, force, 6);
            Assert.Equal(8, height);
            Assert.Equal(6 * force, wind.CalculateMomentum(2), 6);

            wind.SetCrownModel(new UniformCalculatorCrownModel { WidthInMeters = 4, HeightInMeters = 6, CrownCenterHeightInMeters = 9 });
            // The calculator crown's area is π/4 × width × height, the area of an ellipse with 4 m
            // and 6 m axes, which is 6π m².
            Assert.Equal(24 * Math.PI / 4, wind.CrownAreaInSquareMeters, 9);
            Assert.Equal(9, wind.CrownCenterHeightInMeters);
        }

        [Fact]
        public void EN1991WindGrowsWithHeightAndOpenTerrain()
        {
            // A rectangle crown 5 m wide and 4 m tall, spanning 4 m to 8 m, has an area of 20 m².
            var crown = new EN1991CalculatorCrownModel { CrownShape = CalculatorCrownShape.Rectangle, WidthInMeters = 5, HeightInMeters = 4, CrownBottomHeightInMeters = 4 };
            var wind = new EN1991WindModel { TrunkAreaCalculator = Trunk() };
            wind.SetCrownModel(crown);
            Assert.True(wind.TrySetDragFactor(0.25));
            Assert.True(wind.TrySetBasicWindVelocityInMeterPerSeconds(25));
            // The EN1991 model refuses a manual crown model with ArgumentException.
            Assert.Throws<ArgumentException>(() => wind.SetCrownModel(new ManualCrownModel()));

            // The whole tree is below zmin of a city (10 m), where the peak pressure is 459.442 Pa.
            wind.CalculateWindForce(out var force, out var height);
            // The expected values equal the 2 m² trunk taken whole plus the crown's 20 m² times
            // the 0.25 drag factor. That gives 7 × the pressure for the force, and (2 × 1.816667 +
            // 5 × 6) / 7 = 4.804762 for the height.
            Assert.Equal(7 * 459.442087, force, 4);
            Assert.Equal(4.804762, height, 6);
            // The moment about 0 m is the force times its height.
            Assert.Equal(force * height, wind.CalculateMomentum(0), 4);
            Assert.Equal(5 * 459.442087, wind.CalculateMomentum(5), 4);

            // Agricultural terrain gives a larger force for the same tree than the city terrain
            // did.
            Assert.True(wind.TrySetTerrain(TerrainCategory.Agriculture));
            wind.CalculateWindForce(out var openForce, out _);
            Assert.True(openForce > force);
            crown.CrownShape = CalculatorCrownShape.Triangle;
            // As a triangle, the same 5 × 4 m crown has half the rectangle's area, 10 m².
            Assert.True(crown.TryGetTotalArea(out var area));
            Assert.Equal(10, area, 9);

            // Bands wholly below or above the crown (4 m to 8 m) hold none of it, whatever the shape.
            foreach (var shape in new[] { CalculatorCrownShape.Rectangle, CalculatorCrownShape.Triangle, CalculatorCrownShape.Ellipse })
            {
                crown.CrownShape = shape;
                Assert.Equal(0, crown.GetAreaBetween(0, 2, out _));
                Assert.Equal(0, crown.GetAreaBetween(9, 10, out _));
            }
        }

        [Fact]
        public void GpsCoordinateFormatsAndParses()
        {
            var gps = new GpsCoordinate(47.4687231, -19.0594633);
            // ToString with no format round-trips through ParseRoundTrip, and both display formats
            // keep six decimals.
            Assert.Equal(gps, GpsCoordinate.ParseRoundTrip(gps.ToString()));
            Assert.Equal("47.468723, -19.059463", gps.ToString(GpsCoordinate.StringFormat.Display));
            Assert.Equal("47.500000, 19.000000", new GpsCoordinate(47.5, 19).ToString(GpsCoordinate.StringFormat.DisplayFixedLength));
            // Parsing accepts fewer decimals. A single number is a FormatException, and latitude
            // 91, past 90, is out of range.
            Assert.Equal(new GpsCoordinate(47.5, 19), GpsCoordinate.ParseRoundTrip("47.5, 19"));
            Assert.Throws<FormatException>(() => GpsCoordinate.ParseRoundTrip("47.5"));
            Assert.Throws<ArgumentOutOfRangeException>(() => GpsCoordinate.ParseRoundTrip("91,0"));
        }

        [Fact]
        public void VectorsRotateAndTransform()
        {
            var v = new Vector2D(3, 4);
            // (3, 4) has length 5 and normalizes to (0.6, 0.8); rotating (1, 0) by π/2 turns it
            // counterclockwise to (0, 1).
            Assert.Equal(5, v.Length);
            Assert.Equal(new Vector2D(0.6, 0.8), v.Normalize());
            var rotated = new Vector2D(1, 0).Rotate(Math.PI / 2);
            Assert.Equal(0, rotated.X, 12);
            Assert.Equal(1, rotated.Y, 12);
            // GetRotationFromX returns angles from 0 up to 2π, so (1, -1) gives 7π/4 rather than
            // -π/4.
            Assert.Equal(5 * Math.PI / 4, new Vector2D(-1, -1).GetRotationFromX(), 12);
            Assert.Equal(7 * Math.PI / 4, new Vector2D(1, -1).GetRotationFromX(), 12);

            // As a 3 × 3 homogeneous matrix applied to (3, 4), this gives x' = y + 10 = 14 and y'
            // = x + 20 = 23.
            var shiftAndSwap = Matrix<double>.Build.DenseOfArray(new double[,] { { 0, 1, 10 }, { 1, 0, 20 }, { 0, 0, 1 } });
            Assert.Equal(new Vector2D(14, 23), v.Transform(shiftAndSwap));
            // Transform throws ArgumentException for this matrix, whose bottom row is not 0, 0, 1.
            var projective = Matrix<double>.Build.DenseOfArray(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 1, 0, 1 } });
            Assert.Throws<ArgumentException>(() => v.Transform(projective));
        }
    }
}
