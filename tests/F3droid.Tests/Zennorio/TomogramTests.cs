/*
 * Builds a layer of 8 sensors on a circle whose tap times come from straight rays through a slow
 * disc, then checks the 2D render. Render2D gives a 51×51 colour map. The test maps pixels back to
 * the plane with the renderer's matrix to find the pixel nearest a point. It also checks that a
 * bad A gives no map and a broken layout throws.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using Zennorio.F3DModel;
using Zennorio.F3DModel.Velocity;

namespace F3droid.Tests.ZennorioPart
{
    public class TomogramTests
    {
        // A trunk of 100 cm diameter, wood of 1500 m/s with a 600 m/s region of 22 cm radius
        // around (20, 0).
        internal static readonly Vector2D SlowCenter = new Vector2D(20, 0);

        /// <summary>
        /// True inside the 22 cm disc around SlowCenter.
        /// </summary>
        static bool IsSlow(Vector2D p) => (p - SlowCenter).Length < 22;

        // Straight-ray travel time in microseconds between two points given in cm, plus 25 us T0.
        static int TravelTime(Vector2D a, Vector2D b)
        {
            // The ray is cut into 400 equal pieces, each timed at its midpoint. Centimetres × 1e4
            // / (m/s) gives microseconds, so 100 cm at 1500 m/s is about 667 µs, or 692 with the
            // 25 µs T0.
            const int steps = 400;
            double time = 0, step = (b - a).Length / steps;
            for (int k = 0; k < steps; k++)
                time += step * 1e4 / (IsSlow(a + (b - a) * ((k + 0.5) / steps)) ? 600 : 1500);
            return (int)Math.Round(25 + time);
        }

        internal static Layer RoundLayerWithSlowRegion(Project project = null)
        {
            project = project ?? TestProjects.NewProject();
            Layer layer = project.AddLayer("L");
            layer.SensorCount = 8;
            // C = 100π gives a radius of 50, matching the 100 cm trunk.
            layer.SensorLayout.SetParameter("C", 100 * Math.PI, out Exception _);
            var sensors = layer.SensorLayout.PlaneCoordinates;
            for (int tapped = 0; tapped < 8; tapped++)
            {
                for (int repeat = 0; repeat < 3; repeat++)
                {
                    int[] times = Enumerable.Range(0, 8)
                        .Select(j => j == tapped ? 0 : TravelTime(sensors[tapped], sensors[j]) + repeat - 1).ToArray();
                    layer.AddReading(TestProjects.Reading(tapped + 1, times));
                }
            }
            return layer;
        }

        // red to yellow (decayed) or blue (hollow) against green (intact)
        internal static bool SlowColour(Color32 c) => c.A == 0xFF && (c.R > 0x80 || c.B > 0x80);
        internal static bool IntactColour(Color32 c) => c.A == 0xFF && c.R < 0x80 && c.B < 0x80 && c.G > 0x30;

        [Fact]
        public void SlowRegionShowsInTheSlowColours()
        {
            Layer layer = RoundLayerWithSlowRegion();

            Color32[,] pixels = layer.Render2D(TestProjects.Species(0.9), CancellationToken.None, new Progress<float>());

            Assert.Equal(51, pixels.GetLength(0));
            Assert.Equal(51, pixels.GetLength(1));
            // The matrix takes map indices to plane coordinates for the layout's MaxRadius.
            // PixelAt checks all 2601 pixels for the nearest one, with row k/51 and column k%51.
            var map2Plane = Layer2DRenderer.GetMap2PlaneMatrix(layer.SensorLayout.MaxRadius, false);
            Color32 PixelAt(Vector2D p)
            {
                var nearest = Enumerable.Range(0, 51 * 51)
                    .OrderBy(k => (Layer2DRenderer.Transform(map2Plane, new Vector2D(k / 51, k % 51)) - p).Length).First();
                return pixels[nearest / 51, nearest % 51];
            }
            Assert.True(SlowColour(PixelAt(SlowCenter)));
            // Both points lie outside the slow disc: (-25, 0) is 45 cm from its centre and (-20,
            // -25) about 47.2 cm.
            Assert.True(IntactColour(PixelAt(new Vector2D(-25, 0))));
            Assert.True(IntactColour(PixelAt(new Vector2D(-20, -25))));
            // outside the sensor ring nothing is drawn
            Assert.Equal(0, pixels[0, 0].A);
        }

        [Fact]
        public void RenderingNeedsAValidSpeciesConstantAAndLayout()
        {
            Layer layer = RoundLayerWithSlowRegion();
            // A outside 0..1 fails the time regularisation: no map
            Assert.Null(layer.Render2D(TestProjects.Species(1.5), CancellationToken.None, new Progress<float>()));

            // A C of 0 breaks the layout, and rendering then throws instead of returning null.
            layer.SensorLayout.SetParameter("C", 0, out Exception _);
            Assert.Throws<InvalidOperationException>(() => layer.Render2D(TestProjects.Species(0.9), CancellationToken.None, new Progress<float>()));
        }
    }
}
