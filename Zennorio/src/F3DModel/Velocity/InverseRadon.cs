/*
 * Reconstructs a velocity map over a polygonal cross-section from travel times between sensors on
 * its boundary, using filtered back-projection. The constructor centers the sensor coordinates on
 * their centroid and sets up the direction angles and ray offsets. Once RegularizedTimes is set,
 * RadonTransform fills f with a travel time per direction and ray offset, and Filtering convolves
 * f with a ramp kernel into _Q. BackProject then sums _Q into map over the grid, Rescale fits map
 * to the regularized times, Blur smooths it, and InvertMap turns it into velocities and publishes
 * it as VelocityMap. Each step reads what the step before it wrote.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra;

using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;

namespace Zennorio.F3DModel.Velocity
{
    using Vector = MathNet.Numerics.LinearAlgebra.Vector<double>;

    internal class InverseRadon
    {
        /// <summary>
        /// Holds sensor positions relative to their centroid. map_r_orig is the largest sensor
        /// distance from the centroid, and map_r_ext, 1.5 times that, is the half-width covered by
        /// the ray offsets.
        /// </summary>
        private Vector2D[] coords;
        private double map_r_orig;
        private double map_r_ext;

        private Matrix<double> reg_times;

        private Matrix<double> map;
        private double[] phi, cosphi, sinphi;
        private Matrix<double> p, f, _Q;

        /// <summary>
        /// Defaults to round(2π·resolution) directions and 2·resolution rays. Resolution 6 gives 38
        /// directions and 12 rays, while resolution 5 gives 31 directions and fails the
        /// 36-direction check.
        /// </summary>
        public InverseRadon(ReadOnlyList.Base<Vector2D> plane_coords, int map_resolution) : this(plane_coords, map_resolution,
            (int)Math.Round(2 * Math.PI * map_resolution), map_resolution * 2)
        {
        }

        public InverseRadon(ReadOnlyList.Base<Vector2D> plane_coords, int map_resolution, int direction_count, int ray_count)
        {
            Ensure.That(plane_coords).NotNull();
            Ensure.That(plane_coords.Count).InRange(3, 1024);
            Ensure.That(map_resolution).InRange(2, 8192);
            Ensure.That(direction_count).GreaterOrEqual(36);
            Ensure.That(ray_count).GreaterOrEqual(10);

            // Adds one ray when the sensor count is even.
            if (plane_coords.Count % 2 == 0) ray_count = ray_count + 1;

            map = new DenseMatrix(map_resolution, map_resolution);

            double xsum = 0, ysum = 0;
            for (int i = 0; i < plane_coords.Count; i++)
            {
                xsum += plane_coords[i].X;
                ysum += plane_coords[i].Y;
            }
            Vector2D c = new Vector2D(xsum / plane_coords.Count, ysum / plane_coords.Count);

            map_r_orig = 0;
            coords = new Vector2D[plane_coords.Count];
            for (int i = 0; i < plane_coords.Count; i++)
            {
                coords[i] = plane_coords[i] - c;
                if (coords[i].Length > map_r_orig) map_r_orig = coords[i].Length;
            }
            map_r_ext = 1.5 * map_r_orig;

            phi = new double[direction_count];
            cosphi = new double[direction_count];
            sinphi = new double[direction_count];
            for (int j = 0; j < direction_count; j++)
            {
                // Directions cover [0, π) in equal steps, offset by 0.3 of a step; with 36
                // directions the step is 5°, so the first angle is 1.5°.
                double ang = (j+0.3) * Math.PI / direction_count;
                phi[j] = ang;
                cosphi[j] = Math.Cos(ang);
                sinphi[j] = Math.Sin(ang);
            }

            f = new DenseMatrix(direction_count, ray_count);
            _Q = new DenseMatrix(direction_count, ray_count);
            p = new DenseMatrix(direction_count, ray_count);
            for (int i = 0; i < direction_count; i++)
            {
                for (int j = 0; j < ray_count; j++)
                {
                    // Every direction shares the same offsets, spaced evenly from -map_r_ext to
                    // +map_r_ext. With 11 rays and map_r_ext 15 the offsets are -15, -12, ..., 15.
                    p[i,j] = j * 2 * map_r_ext / (ray_count-1) - map_r_ext;
                }
            }
        }

        private static T[] CopyArray<T>(T[] array)
        {
            if (array == null) return null;

            T[] copy = new T[array.Length];
            Array.Copy(array, copy, array.Length);
            return copy;
        }

        /// <summary>
        /// These accessors return copies, so callers cannot alter the arrays and matrices that the
        /// later steps read.
        /// </summary>
        public Vector2D[] Coords => InverseRadon.CopyArray(this.coords);

        public double[] Phi => InverseRadon.CopyArray(this.phi);

        public Matrix<double> P => this.p.Clone();

        public Matrix<double> F => this.f.Clone();

        public Matrix<double> Q => this._Q.Clone();

        public int DirectionCount => phi.Length;

        public int RayCount => p.ColumnCount;

        public int SensorCount => this.reg_times.RowCount;

        public int MapResolution => map.RowCount;

        public Matrix<double> VelocityMap { get; private set; }

        public Matrix<double> Map2PlaneHomography { get; private set; }

        /// <summary>
        /// Must be n×n for the n sensors; Rescale reads only the entries above the diagonal.
        /// Assigning clears VelocityMap, but map keeps its earlier values.
        /// </summary>
        public Matrix<double> RegularizedTimes
        {
            get { return reg_times; }
            set
            {
                Ensure.That(value).NotNull();
                Ensure.That(value.RowCount).Equal(coords.Length);
                Ensure.That(value.ColumnCount).Equal(coords.Length);
                this.reg_times = value;
                this.VelocityMap = null;
                this.Map2PlaneHomography = null;
            }
        }

        private double alpha = 1;

        public double Alpha { get => this.alpha; set => this.alpha = value; }

        public void RadonTransform(CancellationToken cancellationToken, IProgress<float> progress, float minProgress, float maxProgress)
        {
            var directionCount = this.DirectionCount;
            var rayCount = this.RayCount;

            LinSRadonTransformator rt = new LinSRadonTransformator(coords, reg_times, this.alpha);

            for (int j = 0; j < rayCount; j++)
            {
                // Cancellation is checked once per ray column, before that column is filled.
                cancellationToken.ThrowIfCancellationRequested();
                Zennorio.F3DModel.Velocity.VelocityMap.ReportProgress((float)j / rayCount, progress, minProgress, maxProgress);

                for (int i = 0; i < directionCount; i++)
                {
                    f[i,j] = rt.GetTravelTime(p[i,j], phi[i]);
                }
            }
        }

        public void Filtering(CancellationToken cancellationToken, IProgress<float> progress, float minProgress, float maxProgress)
        {
            // N is the number of ray intervals and delta the number of ray samples per unit
            // length, since neighboring offsets lie 2·map_r_ext/N apart. Each kernel entry
            // kern[j+N], for j from -N to N, is a cosine sum weighted by the absolute frequency
            // |i|·2·delta/N, which makes a discrete ramp filter.
            int N = RayCount - 1;
            double delta = 1.0 * N / map_r_ext / 2;
            double[] kern = new double[2 * N + 1];
            for (int j = -N; j <= N; j++)
            {
                kern[j + N] = 0;
                for (int i = -N / 2; i <= N / 2; i++)
                {
                    kern[j + N] += Math.Abs((double)i / N * 2 * delta) * Math.Cos(2 * Math.PI * i * j / N);
                }
                kern[j + N] *= 2 * delta / N;
            }

            int dirs = DirectionCount;

            // Output column j+N/2 is a discrete convolution of this direction's row of f with the
            // kernel. As k runs from j-N/2 to j+N/2, the f column runs from N down to 0 and the
            // kernel index stays within 0..2N. With N even, every column of _Q is written.
            for (int j = -N / 2; j <= N / 2; j++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Zennorio.F3DModel.Velocity.VelocityMap.ReportProgress((float)(j + N / 2) / (N + 1), progress, minProgress, maxProgress);

                for (int i = 0; i < dirs; i++)
                {
                    _Q[i,j+N/2] = 0;
                    for (int k = j - N / 2; k <= j + N / 2; k++)
                    {
                        _Q[i,j+N/2] += f[i,(j - k + N / 2)] * kern[k + N];
                    }
                    _Q[i,j+N/2] /= delta;
                }
            }
        }

        public void BackProject(double scale, CancellationToken cancellationToken, IProgress<float> progress, float minProgress, float maxProgress)
        {
            // Here N is the full ray count, one more than the N used in Filtering.
            int N = RayCount;
            int M = DirectionCount;

            double x, y;
            double v;

            for (int i = 0; i < map.RowCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Zennorio.F3DModel.Velocity.VelocityMap.ReportProgress((float)i / map.RowCount, progress, minProgress, maxProgress);

                for (int j = 0; j < map.ColumnCount; j++)
                {
                    // Grid index 0 maps to -map_r_orig and the last index to +map_r_orig; with
                    // resolution 3 and map_r_orig 2 the coordinates are -2, 0 and 2. The row index
                    // drives x and the column index drives y. Cells whose scaled point falls
                    // outside the sensor polygon are not written and keep their earlier values,
                    // which are zero on a new instance.
                    x = i * 2 * map_r_orig / (map.RowCount - 1) - map_r_orig;
                    y = j * 2 * map_r_orig / (map.RowCount - 1) - map_r_orig;
                    if (Intersection.IsPointInPolygon(coords, new Vector2D(scale*x, scale*y)))
                    {
                        v = 0;
                        for (int k = 0; k < M; k++)
                        {
                            // For each direction, the filtered row is sampled at the point's
                            // offset x·cosφ + y·sinφ. The sum is then weighted by π/M, the angle
                            // step.
                            v += Nearest1DSmooth(p[k,0], p[k,N-1], _Q.Row(k), N, x * cosphi[k] + y * sinphi[k]);
                        }
                        v *= Math.PI / M;
                        map[i,j] = v * 10;
                    }
                }
            }
        }

        public void Rescale()
        {
            int n = coords.Length;

            DenseMatrix times = new DenseMatrix(n, n);

            int i, j;
            double x, y, lam;

            // Predicts the travel time between each non-adjacent sensor pair by summing map at len
            // evenly spaced midpoints along their chord, times chord length over len. Pairs with
            // consecutive indices and the pair (0, n-1) are skipped, so 5 sensors use (0,2),
            // (0,3), (1,3), (1,4) and (2,4). Coordinates are divided by kern, just above 1 (1.05
            // at resolution 100), which pulls the samples toward the center and keeps each grid
            // index below the resolution.
            double kern = 5.0/map.RowCount + 1;
            int len = map.RowCount;
            for (int k1 = 0; k1 < n; k1++)
            {
                for (int k2 = k1 + 2; k2 < n; k2++)
                {
                    if (!(k1 == 0 && k2 == n - 1))
                    {
                        times[k1,k2] = 0;
                        for (int k = 0; k < len; k++)
                        {
                            lam = (k + 0.5) / len;
                            x = coords[k1].X / kern + lam * (coords[k2].X - coords[k1].X) / kern;
                            y = coords[k1].Y / kern + lam * (coords[k2].Y - coords[k1].Y) / kern;
                            j = (int)(map.RowCount * (x + map_r_orig) / map_r_orig / 2);
                            i = (int)(map.RowCount * (y + map_r_orig) / map_r_orig / 2);
                            times[k1,k2] += map[j,i];
                        }
                        times[k1,k2] *= (coords[k1] - coords[k2]).Length / len;
                    }
                }
            }

            double sum1 = 0, sum2 = 0;
            for (int k1 = 0; k1 < n; k1++)
            {
                for (int k2 = k1 + 2; k2 < n; k2++)
                {
                    if (!(k1 == 0 && k2 == n - 1))
                    {
                        sum1 += times[k1,k2] * reg_times[k1,k2];
                        sum2 += times[k1,k2] * times[k1,k2];
                    }
                }
            }

            // sum1/sum2 is the least-squares factor s that minimizes Σ(s·predicted − measured)²
            // over the same pairs, and the map is multiplied by it. If every predicted time is
            // zero, sum2 is 0 and the factor is NaN or infinite.
            kern = sum1 / sum2;
            for (i = 0; i < map.RowCount; i++)
            {
                for (j = 0; j < map.ColumnCount; j++)
                {
                    map[i,j] *= kern;
                }
            }
        }

        /// <summary>
        /// Replaces each nonzero cell, in place and in row-major order, with the mean of the
        /// nonzero cells in its (2·kern+1)-square window clipped at the edges. Later cells
        /// therefore already see smoothed neighbors. Zero cells stay zero, and a nonzero cell
        /// always counts itself, so cnt is at least 1.
        /// </summary>
        public void Blur(int kern)
        {
            int cnt;
            double val;
            for (int i = 0; i < map.RowCount; i++)
            {
                for (int j = 0; j < map.ColumnCount; j++)
                {
                    if (map[i,j] != 0)
                    {
                        val = 0;
                        cnt = 0;
                        for (int l1 = -kern; l1 <= kern; l1++)
                        {
                            if (i + l1 >= 0 && i + l1 < map.RowCount)
                            {
                                for (int l2 = -kern; l2 <= kern; l2++)
                                {
                                    if (j + l2 >= 0 && j + l2 < map.RowCount && map[i+l1,j+l2] != 0)
                                    {
                                        cnt ++;
                                        val += map[i+l1,j+l2];
                                    }
                                }
                            }
                        }

                        map[i,j] = (cnt != 0) ? val / cnt : 0;
                    }
                }
            }
        }

        /// <summary>
        /// Turns each positive cell into 10000 divided by its value, so 2 becomes 5000, while zero
        /// or negative cells become 0. A positive max_velocity then caps every cell. Afterwards
        /// VelocityMap is the same matrix object as map, so later writes to map also show in it.
        /// </summary>
        public void InvertMap(double max_velocity = 0)
        {
            Ensure.That(this.map).NotNull();

            for (int i = 0; i < MapResolution; i++)
            {
                for (int j = 0; j < MapResolution; j++)
                {
                    map[i,j] = (map[i,j] > 0) ? 1 / map[i,j] * 10000 : 0;
                }
            }

            if (max_velocity > 0) {
                for (int i = 0; i < MapResolution; i++) {
                    for (int j = 0; j < MapResolution; j++) {
                        if (map[i,j] > max_velocity)
                            map[i,j] = max_velocity;
                    }
                }
            }

            this.VelocityMap = this.map;
        }

		/// <summary>
		/// Returns the y entry nearest to x0 on an even grid of n samples from xmin to xmax,
		/// clamping to the end entries outside that range. Example: xmin -3, xmax 3, n 7 and x0 0.4
		/// give index round(3.4) = 3. Math.Round uses banker's rounding by default, so an exact .5
		/// goes to the even index.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static double Nearest1DSmooth(double xmin, double xmax, Vector y, int n, double x0)
        {
            if (x0 <= xmin) return y[0];
            if (x0 >= xmax) return y[n-1];
            int i = (int)Math.Round((x0 - xmin) * (n-1) / (xmax - xmin));
            return y[i];
        }
    }
}
