/*
 * Turns a sensor layer into a square grid of colours, and builds 3×3 homogeneous matrices that
 * place points on screen. Render selects rows, averages the times, regularizes them, then computes
 * a velocity map and a velocity graph from the same times. The graph sets the reference velocities
 * that scale the colours, and each map cell is then painted. GetMap2PlaneMatrix maps grid pixels
 * to plane coordinates and GetPlane2ScreenMatrix maps plane coordinates to screen pixels. Either
 * matrix can go to ToAndroidMatrix, or be applied to one point with Transform.
 */
using System;
using System.Linq;
using System.Threading;
using Android.Graphics;
using Zennorio.SerialPort.Zennorio3D;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.Collections;

namespace Zennorio.F3DModel.Velocity
{
    public static class Layer2DRenderer
    {
        /// <summary>
        /// Returns null if regularization throws. Otherwise returns a MobileMapResolution by
        /// MobileMapResolution grid. The token and progress reach only the map calculation.
        /// </summary>
        internal static Color32[,] Render(Layer layer, double species_A, ProjectOptions projectOptions, CancellationToken cancellationToken, IProgress<float> progress)
        {
            Ensure.That(layer).NotNull();
            Ensure.That(layer.SensorLayout.AreParametersValid()).IsTrue(() => new InvalidOperationException("Invalid sensor layout!"));

            if (projectOptions == null) { throw new ArgumentNullException(nameof(projectOptions)); }

            TimeProcessor.Process(AutoRowFilter.SelectRows(layer, projectOptions.AutoFilterLimit), out Matrix<double> asymm_times, out Matrix<double> asymm_stds, out double[] symm_diffs); // asymm_stds is not used for this purpose

            Matrix<double> regularized_times;

            float time_correction;
            try
            {
                // MinT0 and MaxT0 clamp the fitted time correction. Irregular throws when
                // species_A lies outside [0, 1], and the catch below turns that into a null
                // result.
                regularized_times = RegularizeTime.Irregular(asymm_times, layer.SensorLayout.PlaneCoordinates, species_A, projectOptions.MinT0, projectOptions.MaxT0, out time_correction);
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to create regularized time matrix!", ex);
                return null;
            }

            Matrix<double> map;

            // The grid size here must match the colour loops below and the 25-pixel centre
            // offset in GetMap2PlaneMatrix.
            VelocityMap.CalculateMap(layer.SensorLayout.PlaneCoordinates, regularized_times, VelocityMap.MobileMapResolution, projectOptions.MaxVelocityMps, out map, cancellationToken, progress);

            var velocity_graph = VelocityGraph.CalculateGraph(VelocityGraph.CalculateDistances(layer.SensorLayout.PlaneCoordinates), regularized_times);

            double custom_refvmin, custom_refvmax;

            // The bounds come out as 0.65 and 0.85 times a trimmed mean of the velocities between
            // each sensor and its next two neighbours.
            ReferenceVelocities.CalculateAutoReferenceVelocities(velocity_graph, out custom_refvmin, out custom_refvmax);

            var standardizer = VelocityStandardizer.FromAutoReferenceVelocities(custom_refvmin, custom_refvmax);

            ColorScheme colorScheme = ColorScheme.Detailed;

            /// Color szinezés
            var Colors = new Color32[VelocityMap.MobileMapResolution, VelocityMap.MobileMapResolution];
            for (int j = 0; j < VelocityMap.MobileMapResolution; j++)
            {
                for (int i = 0; i < VelocityMap.MobileMapResolution; i++)
                {
                    // Output column j reads map column Resolution - j - 1, which flips the
                    // vertical axis: with resolution N, j = 0 reads column N - 1.
                    var v = map[i, VelocityMap.MobileMapResolution - j - 1];

                    // A map value of exactly zero is never passed to the colour scheme. It becomes
                    // a fully transparent cell.
                    if (v == 0)
                    {
                        Colors[i, j] = new Color32(0x00, 0x00, 0x00, 0x00); // transparent;
                    }
                    else
                    {
                        v = standardizer.Standardize(v);

                        var c = colorScheme.Evaluate(v);
                        // Each evaluated channel is multiplied by 255 and truncated by the byte
                        // cast, so 1.0 gives 255 and 0.5 gives 127.
                        Colors[i, j] = new Color32((byte)(c.A * 0xFF), (byte)(c.R * 0xFF), (byte)(c.G * 0xFF), (byte)(c.B * 0xFF));
                    }
                }
            }

            return Colors;
        }

        /// <summary>
        /// Convert MathDotNet Matrix to Android Matrix
        /// </summary>
        public static Android.Graphics.Matrix ToAndroidMatrix(Matrix<double> matrix)
        {
            if (matrix == null) { throw new ArgumentNullException(nameof(matrix)); }
            if (matrix.RowCount != 3 || matrix.ColumnCount != 3) { throw new ArgumentException("Invalid matrix size!"); }

            var m = new Android.Graphics.Matrix();
            // Rows are flattened in order into nine floats, the row-major layout Android's
            // Matrix.SetValues reads. The translation column therefore lands in the translate
            // slots.
            m.SetValues(matrix.EnumerateRowsIndexed().SelectMany(row => row.Item2).Select(v => (float)v).ToArray());
            return m;
        }

        /// <summary>
        /// Transforms map pixel coordinates to plane dot native coordinates
        /// </summary>
        /// <param name="maxRadius">The maximal radius covered by the map.</param>
        ///<param name="halfPixelOffset">Set if the map colors are centered on pixels. (preferred form in rendering)</param>
        public static Matrix<double> GetMap2PlaneMatrix(double maxRadius, bool halfPixelOffset)
        {
            // The extra 0.5 moves the grid origin from pixel 25 to pixel 25.5, so pixel centres
            // rather than corners are mapped.
            double halfPixelOffsetDouble = halfPixelOffset ? 0.5 : 0;

            DenseMatrix offset = DenseMatrix.OfArray(
                new double[,] {
                    {1, 0, -25-halfPixelOffsetDouble },
                    {0, 1, -25-halfPixelOffsetDouble },
                    {0, 0, 1 }});

            DenseMatrix flip = DenseMatrix.OfArray(
                new double[,] {
                    {1,0,0},
                    {0,-1,0},
                    {0,0,1}});

            // The 50 grid units across (±25 around the offset) are stretched to the diameter 2 *
            // maxRadius, then multiplied by BPScale.
            double factor = VelocityMap.BPScale * (2 * maxRadius) / 50;

            var scale = DenseMatrix.OfArray(
                new double[,] {
                { factor, 0, 0},
                { 0, factor, 0},
                { 0,0,1 } });

            // On a column vector the product acts right to left: shift, negate y, scale. With no
            // half-pixel offset, maxRadius 10 and BPScale 1, pixel (0, 0) becomes (-25, -25), then
            // (-25, 25), then (-10, 10).
            return scale * flip * offset;
        }

        /// <summary>
        /// Transforms map pixel coordinates to pixel screen coordinates
        /// </summary>
        /// <param name="layout">Table of sensors</param>
        /// <param name="screenWidth">Width of the pixel screen</param>
        /// <param name="screenHeight">Height of the pixel screen</param>
        /// <param name="pointsPaddingPx">Extra border for the plane point.</param>
        public static Matrix<double> GetPlane2ScreenMatrix(SensorLayout layout, int screenWidth, int screenHeight, float pointsPaddingPx)
        {
            var xs_min = layout.PlaneCoordinates.Min(pt => pt.X);
            var xs_max = layout.PlaneCoordinates.Max(pt => pt.X);
            var ys_min = layout.PlaneCoordinates.Min(pt => pt.Y);
            var ys_max = layout.PlaneCoordinates.Max(pt => pt.Y);

            var x_dist_max = Math.Max(Math.Abs(xs_min), Math.Abs(xs_max));
            var y_dist_max = Math.Max(Math.Abs(ys_min), Math.Abs(ys_max));

            var ctrx = screenWidth / 2.0;
            var ctry = screenHeight / 2.0;

            var factorX = (ctrx - pointsPaddingPx) / x_dist_max;
            var factorY = (ctry - pointsPaddingPx) / y_dist_max;
            // One uniform scale is chosen from the tighter axis. For example, with 1000×600
            // pixels, padding 20, max |x| 2 and max |y| 1.5, factorX is 240 and factorY is about
            // 186.7, so 186.7 is used.
            var factor = Math.Min(factorX, factorY);

            var m = new DenseMatrix(3, 3);
            m[0, 0] = factor; m[0, 1] = 0; m[0, 2] = ctrx;
            // The negated y factor flips the vertical axis. ctrx and ctry put the plane origin at
            // the screen centre.
            m[1, 0] = 0; m[1, 1] = -factor; m[1, 2] = ctry;
            m[2, 0] = 0; m[2, 1] = 0; m[2, 2] = 1;

            return m;
        }

        public static Vector2D Transform(Matrix<double> m, Vector2D v)
        {
            if (m == null || m.RowCount != 3 || m.ColumnCount != 3) { throw new ArgumentNullException("Invalid matrix!").StoreFileLine(); }

            // The point is lifted to (x, y, 1) and the third result component is dropped. No
            // division is needed, because the matrices built here keep (0, 0, 1) as their last
            // row.
            var ve = new DenseVector(new[] { v.X, v.Y, 1 });
            var r = m * ve;
            return new Vector2D(r[0], r[1]);
        }
    }
}
