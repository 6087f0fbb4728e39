/*
 * Tests SensorLayout through the layouts of fresh layers. It covers the parameters each shape asks
 * for, errors returned through out parameters or ValidateParameters, the sensor positions in the
 * plane, and resetting invalid values. NewLayout sets the sensor count and then the shape, and Set
 * ignores any error. PlaneCoordinates stays empty while the parameters are not valid.
 */
using System;
using System.Linq;
using Xunit;
using Zennorio.F3DModel;

namespace F3droid.Tests.ZennorioPart
{
    public class SensorLayoutTests
    {
        static SensorLayout NewLayout(int sensorCount, SensorLayoutShape shape)
        {
            Layer layer = TestProjects.NewProject().AddLayer("L");
            layer.SensorCount = sensorCount;
            layer.SensorLayout.Shape = shape;
            return layer.SensorLayout;
        }

        static void Set(SensorLayout layout, string name, double value)
            => layout.SetParameter(name, value, out Exception _);

        [Fact]
        public void CirclePlacesSensorsEvenlyInsideByPD()
        {
            SensorLayout layout = NewLayout(8, SensorLayoutShape.Circle);
            Assert.Equal(new[] { "C", "PD", "BT" }, layout.Parameters.Select(p => p.Key));
            // ValidateParameters returns the missing-C error rather than throwing it.
            Assert.IsType<SensorLayout.ParameterMissingException>(layout.ValidateParameters());
            Assert.Empty(layout.PlaneCoordinates);

            // C = 100π gives a diameter of 100 and a radius of 50. The sensors sit PD inside the
            // rim, at radius 49.
            layout.SetParameter("C", 100 * Math.PI, out Exception error);

            Assert.Null(error);
            Assert.Equal(8, layout.PlaneCoordinates.Count);
            // Sensor 1 is at (0, 49). With 8 sensors, sensor 3 is a quarter turn on, at (-49, 0).
            Assert.Equal(0, layout.PlaneCoordinates[0].X, 9);
            Assert.Equal(49, layout.PlaneCoordinates[0].Y, 9);
            Assert.Equal(-49, layout.PlaneCoordinates[2].X, 9);
            Assert.Equal(49, layout.MaxRadius, 9);
            // These distances run along the circumference from sensor 1, C/8 per step. One step is
            // 314.16/8 = 39.27, shown as 39.3, and four steps give 157.08, shown as 157.1.
            Assert.Equal(39.3, layout.SensorDistancesInCM[1]);
            Assert.Equal(157.1, layout.SensorDistancesInCM[4]);
        }

        [Fact]
        public void EllipseNeedsACircumferenceNearItsDiameters()
        {
            SensorLayout layout = NewLayout(8, SensorLayoutShape.Ellipse);
            Set(layout, "D1", 60);
            Set(layout, "D2", 40);
            layout.SetParameter("C", 120, out Exception error);
            // 120 is too short for diameters of 60 and 40, and TooSmallC says which way it is off.
            Assert.True(Assert.IsType<SensorLayout.TooFarFromEllipseException>(error).TooSmallC);

            // This C is about 158.8, close enough to the ellipse to be accepted.
            layout.SetParameter("C", 2 * (Math.PI * 60 * 40 + 400) / 100, out error);

            Assert.Null(error);
            // D1 lies along Y, so sensor 1 is at 30 - 1 = 29. D2 lies along X, so sensor 3 is at
            // -(20 - 1) = -19.
            Assert.Equal(29, layout.PlaneCoordinates[0].Y, 9);
            Assert.Equal(-19, layout.PlaneCoordinates[2].X, 9);
        }

        [Fact]
        public void PDMustExceedBT()
        {
            SensorLayout layout = NewLayout(8, SensorLayoutShape.Circle);
            Set(layout, "C", 300);
            // A BT that PD does not exceed gives TooSmallPdException. The value stays, so the
            // layout is invalid and has no coordinates.
            layout.SetParameter("BT", 1, out Exception error);

            Assert.IsType<SensorLayout.TooSmallPdException>(error);
            Assert.False(layout.AreParametersValid());
            Assert.Empty(layout.PlaneCoordinates);
        }

        [Fact]
        public void IrregularLayoutTriangulatesSensorDistances()
        {
            SensorLayout layout = NewLayout(6, SensorLayoutShape.Irregular);
            // Irregular layouts take distances from sensor 1 to every other sensor and from sensor
            // 4 to the rest, then PD and BT. PD defaults to 1.
            Assert.Equal(new[] { "1 - 2", "1 - 3", "1 - 4", "1 - 5", "1 - 6", "4 - 2", "4 - 3", "4 - 5", "4 - 6", "PD", "BT" },
                layout.Parameters.Select(p => p.Key));
            Assert.Equal(1, layout.Parameters["PD"]);

            // a regular hexagon of radius 50
            double side = 50, across = 50 * Math.Sqrt(3);
            foreach (var (name, value) in new[] { ("1 - 2", side), ("1 - 3", across), ("1 - 4", 100), ("1 - 5", across), ("1 - 6", side),
                ("4 - 2", across), ("4 - 3", side), ("4 - 5", side), ("4 - 6", across) })
                Set(layout, name, value);

            Assert.True(layout.AreParametersValid());
            // Sensors land 1 inside the radius of 50, at 49. Neighbours are 49 apart and opposite
            // sensors are 98 apart.
            Assert.All(layout.PlaneCoordinates, p => Assert.Equal(49, p.Length, 6));
            Assert.Equal(49, (layout.PlaneCoordinates[0] - layout.PlaneCoordinates[1]).Length, 6);
            Assert.Equal(98, (layout.PlaneCoordinates[0] - layout.PlaneCoordinates[3]).Length, 6);

            // With 1-2 at 10, 4-2 at 86.6 and 1-4 at 100, the sum 10 + 86.6 is less than 100, so
            // no triangle can be formed.
            layout.SetParameter("1 - 2", 10, out Exception error);
            Assert.IsType<SensorLayout.TriangleConditionVanishedException>(error);
        }

        [Fact]
        public void StickOnShapesTakeTheIrregularPairParameters()
        {
            SensorLayout irregular = NewLayout(8, SensorLayoutShape.Irregular);
            foreach (var shape in new[] { SensorLayoutShape.StickOnRunner, SensorLayoutShape.StickOnTube })
            {
                SensorLayout layout = NewLayout(8, shape);
                // With 8 sensors, stick-on shapes list the same parameter names as the irregular
                // shape, and they start out missing.
                Assert.Equal(irregular.Parameters.Select(p => p.Key), layout.Parameters.Select(p => p.Key));
                Assert.IsType<SensorLayout.ParameterMissingException>(layout.ValidateParameters());
            }
        }

        [Fact]
        public void FixInvalidParametersResetsTooHighValues()
        {
            SensorLayout layout = NewLayout(8, SensorLayoutShape.Circle);
            Set(layout, "C", 5000);
            Set(layout, "PD", 20);
            Set(layout, "BT", 12);

            layout.FixInvalidParameters();

            // C and BT are reset to 0 and PD to 2.
            Assert.Equal(new[] { 0.0, 2, 0 }, layout.Parameters.Select(p => p.Value));

            Set(layout, "BT", 5);
            Set(layout, "PD", 4);
            layout.FixInvalidParameters();
            // PD 4 below BT 5 is raised to 6.
            Assert.Equal(6, layout.Parameters["PD"]);
        }
    }
}
