/*
 * Estimates the travel time along a straight line across the polygon formed by the sensor
 * positions. The constructor turns the regularized pair times into a symmetric slowness matrix of
 * time over distance. GetTravelTime finds where the line enters and leaves the polygon. It blends
 * the slownesses between the endpoints of the two crossed edges, weighted by position along each
 * edge. The blended value is multiplied by the chord length between the two crossings.
 */
using System;
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace Zennorio.F3DModel.Velocity
{
    /// <summary>
    /// Linear Slowness Coefficients Estimation
    /// </summary>
    class LinSRadonTransformator
    {
        const double PiHalf = Math.PI / 2;

        Vector2D[] planeCoords;

        Matrix<double> regTimes;

        /// <summary>
        /// Slowness terms aproximated from raw inputs (from the old Zennorio project)
        /// </summary>
        Matrix<double> slowness;

        double alpha;

        /// <summary>
        /// Prepares instance, also precalculates needed coefficients.
        /// </summary>
        public LinSRadonTransformator(
            Vector2D[] plane_coordinates,
            Matrix<double> regularized_times,
            double alpha
            )
        {
            planeCoords = plane_coordinates;
            regTimes = regularized_times;
            this.alpha = alpha;
            
            // Only the upper triangle of regTimes is read, and it is mirrored, so slowness is
            // symmetric with a zero diagonal. Pairs at zero distance get slowness 0. These zeros
            // are skipped later during interpolation.
            slowness = new DenseMatrix(regTimes.RowCount, regTimes.ColumnCount);
            for (int i = 0; i < slowness.RowCount; i++)
            {
                for (int j = i + 1; j < slowness.ColumnCount; j++)
                {
                    double dist = (planeCoords[i] - planeCoords[j]).Length;
                    slowness[i, j] = slowness[j, i] = dist>0 ? regTimes[i, j] / dist : 0;
                }
            }
        }

        #region GetTravelTime

        /// <summary>
        /// Returns true only when at least two edge crossings exist and the extreme ones are
        /// distinct points. A line that just touches a vertex, where both edges report the same
        /// point, therefore yields false.
        /// </summary>
        bool IntersectWithThePolygon(
            double ray_d,
            double ray_phi,
            // returns:
            out PolygonIntersectionPoint first_isec,
            out PolygonIntersectionPoint last_isec
            )
        {
            var R = new Vector2D(1.0, 0).Rotate(ray_phi);       // unit vector of ray phi angle
            var C = ray_d * R;                                  // center of ray

            var S = R.Rotate(PiHalf);                        // direction vector

            var list = new List<PolygonIntersectionPoint>();
            {
                Vector2D I;
                // j trails i by one and wraps, so the edges are (0, n-1), (0, 1) … (n-2, n-1),
                // closing the polygon in list order.
                for (int i = 0, j = planeCoords.Length - 1; i < planeCoords.Length; j = i++)
                {
                    if (Intersection.Line2DWithSection2D(C, R, planeCoords[i], planeCoords[j], out I) == Intersection.Result.Intersect)
                    {
                        // T is the position of the crossing along S measured from C. The Y
                        // component is used when S.X is zero, to avoid dividing by zero.
                        var T = S.X == 0 ? (I.Y - C.Y) / S.Y : (I.X - C.X) / S.X;

                        list.Add(new PolygonIntersectionPoint { T = T, I = i, J = j, IntersectionPoint = I });
                    }
                }
                if (list.Count < 2)
                {
                    first_isec = default(PolygonIntersectionPoint);
                    last_isec = default(PolygonIntersectionPoint);
                    return false;
                }

                // rendezni
                list.Sort();

                first_isec = list[0];
                last_isec = list[list.Count - 1];

                // csak ha nem érnek egybe a metszéspontok:

                if (first_isec.IntersectionPoint != last_isec.IntersectionPoint)
                {
                    return true;
                }
            }

            return false;
        }

        double InterpolateInPolygon(PolygonIntersectionPoint sec_a, PolygonIntersectionPoint sec_b)
        {
            var a_ij = Math.Pow((sec_a.IntersectionPoint - planeCoords[sec_a.I]).Length, alpha);
            var a_ji = Math.Pow((sec_a.IntersectionPoint - planeCoords[sec_a.J]).Length, alpha);
            var b_ij = Math.Pow((sec_b.IntersectionPoint - planeCoords[sec_b.I]).Length, alpha);
            var b_ji = Math.Pow((sec_b.IntersectionPoint - planeCoords[sec_b.J]).Length, alpha);

            double slowness_sum = 0;
            int hasTerm3 = 0, hasTerm4 = 0, hasTerm1, hasTerm2;

            hasTerm1 = hasTerm2 = 0;
            // A pair whose slowness is zero is dropped from both the sum and the normalizing
            // weight. It therefore neither pulls the average toward zero nor is counted.
            if (slowness[sec_a.J, sec_b.J] != 0)
            {
                hasTerm1 = 1;
                slowness_sum += a_ij * b_ij * slowness[sec_a.J, sec_b.J];     // 1 
            }
            if (slowness[sec_a.J, sec_b.I] != 0)
            {
                hasTerm2 = 1;
                slowness_sum += a_ij * b_ji * slowness[sec_a.J, sec_b.I];                     // 2 
            }
            if (slowness[sec_a.I, sec_b.J] != 0)
            {
                hasTerm3 = 1;
                slowness_sum += a_ji * b_ij * slowness[sec_a.I, sec_b.J];                     // 3 
            }
            if (slowness[sec_a.I, sec_b.I] != 0)
            {
                hasTerm4 = 1;
                slowness_sum += a_ji * b_ji * slowness[sec_a.I, sec_b.I];                    // 4
            }

            if ((hasTerm1 | hasTerm2 | hasTerm3 | hasTerm4) != 0)     // like this to be more stable (if all 4 not 0, then avoids 0/0)
            {
                // The division gives a weighted mean over the remaining pairs. For example, with
                // equal weights and slownesses 2, 4 and 0, the result is 3.
                slowness_sum *= 1.0 / (hasTerm1 * a_ij * b_ij + hasTerm2 * a_ij * b_ji + hasTerm3 * a_ji * b_ij + hasTerm4 * a_ji * b_ji);
            } 

            // When all four pair slownesses are zero, the sum stays 0 and 0 is returned.
            return slowness_sum;
        }

        /// <summary>
        /// Calculates travel time from source (on a ray) along the ray to the edge of the plane.
        /// </summary>
        /// <param name="ray_d">Radius (distance from the origo of the plane).</param>
        /// <param name="ray_phi">Angle in radian.</param>
        /// <remarks>North is forward, clock-wise.</remarks>
        public double GetTravelTime(double ray_d, double ray_phi)
        {
            var R = new Vector2D(1.0, 0).Rotate(ray_phi);       // unit vector of ray_phi angle
            var C = ray_d * R;                                  // center of ray

            var S = R.Rotate(PiHalf);                        // orthogonal direction vector

            PolygonIntersectionPoint first, last;
            if (this.IntersectWithThePolygon(ray_d, ray_phi, out first, out last))
            {
                var T = this.InterpolateInPolygon(first, last);

                // Slowness times the length of the chord between entry and exit gives a time in
                // the units of the regularized times.
                return T * (first.IntersectionPoint - last.IntersectionPoint).Length;
            }

            // Returns 0 when the line misses the polygon or only touches it.
            return 0;
        }


        struct PolygonIntersectionPoint : IComparable<PolygonIntersectionPoint>
        {
            public int I;
            public int J;
            public double T;
            public Vector2D IntersectionPoint;

            public int CompareTo(PolygonIntersectionPoint other)
            {
                return this.T.CompareTo(other.T);
            }
        }

        #endregion
    }
}
