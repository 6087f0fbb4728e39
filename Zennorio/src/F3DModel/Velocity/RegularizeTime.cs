using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using System;

namespace Zennorio.F3DModel.Velocity
{
    /// <summary>
    /// Turns averaged one-way times into symmetric, corrected times for the velocity calculation.
    /// </summary>
    internal static class RegularizeTime
    {
        /// <summary>
        /// Averages the two directions of the measured times, subtracts a fitted time correction
        /// and corrects the times for the angular irregularity of the sensor pairs.
        /// </summary>
        /// <param name="asymm_avg_times">time in DOUBLE format [mikroseconds]</param>
        internal static Matrix<double> Irregular(Matrix<double> asymm_avg_times, ReadOnlyList.Base<Vector2D> plane_coordinates, double a, float tc_min, float tc_max, out float time_correction)
        {
            // The time matrix must be square and sized by the sensor count.
            if (asymm_avg_times.RowCount != plane_coordinates.Count || asymm_avg_times.ColumnCount != plane_coordinates.Count)
                throw new ArgumentException()
                    .Store("AvgTimes_RowCount", asymm_avg_times.RowCount)
                    .Store("AvgTimes_ColumnCount", asymm_avg_times.ColumnCount)
                    .Store("PlaneCoord_Count", plane_coordinates.Count)
                    .StoreFileLine();
            if (a < 0 || 1 < a)
                throw new ArgumentOutOfRangeException().Store("a", a).StoreFileLine();

            int xMeresek = asymm_avg_times.ColumnCount;

            double sum_sin, sum_sin_sin, sum_sin_nij, sum_nij, sum_nij2;
            int n_course;


            // variables to find the max/min val in a matrix, only because
            // this location is still unknown
            int imin, jmin, imax, jmax;
            double min, max;

            var Nc_asymm = new DenseMatrix(xMeresek, xMeresek);
            for (int i = 0; i != xMeresek; ++i)
            {
                for (int j = 0; j != xMeresek; ++j)
                {
                    if (i == j)
                    {
                        Nc_asymm[i, j] = 0;
                    }
                    else
                    {
                        // Averaging both directions makes the matrix symmetric, so min and max
                        // below are each found twice with the first hit kept.
                        Nc_asymm[i, j] = (asymm_avg_times[i, j] + asymm_avg_times[j, i]) / 2;
                    }
                }
            }

            // find the MAXIMUM and MINIMUM element in [Nc] ------------------------
            imin = jmin = imax = jmax = 0;
            min = double.MaxValue;
            max = double.MinValue;
            for (int i = 0; i != xMeresek; ++i)
            {
                for (int j = 0; j != xMeresek; ++j)
                {
                    if (i != j)     // azaz ha nem a főátlóban vagyunk
                    {
                        if (min > Nc_asymm[i, j])
                        {
                            min = Nc_asymm[i, j];
                            imin = i;
                            jmin = j;
                        }
                        if (max < Nc_asymm[i, j])
                        {
                            max = Nc_asymm[i, j];
                            imax = i;
                            jmax = j;
                        }
                    }
                }
            }

            // find A
            n_course = 0;
            sum_sin = 0;
            sum_sin_sin = 0;
            sum_sin_nij = 0;
            sum_nij = 0;
            sum_nij2 = 0;
            for (int i = 0; i != xMeresek; ++i)
            {
                for (int j = 0; j != xMeresek; ++j)
                {
                    if
                        (
                        (Math.Abs(i - j) == 1 || Math.Abs(i - j) == xMeresek - 1 || Math.Abs(i - j) == 2 || Math.Abs(i - j) == xMeresek - 2) // hogy ne óriási legyen mert koncentrálunk
                        &&
                        !(i == imin && j == jmin) // hogy ne legyen benne a "belső oldalakban" a maxmin extrémum
                        &&
                        !(i == imax && j == jmax) // hogy ne legyen benne a "belső oldalakban" a maxmin extrémum
                        )
                    {
                        // Chord length on a unit circle is 2 sin(delta/2); the fit regresses time
                        // on this chord length.
                        double phase_rad = Math.Abs(Math.Atan2(plane_coordinates[i].Y, plane_coordinates[i].X) - Math.Atan2(plane_coordinates[j].Y, plane_coordinates[j].X));     // síkbeli szögkülonbség
                        if (phase_rad > Math.PI) { phase_rad = 2 * Math.PI - phase_rad; }                               // ha ez nagyobb mint Pí radián (180°) akkor maximalizáljuk

                        ++n_course;                                                             // számlálónk --
                        sum_sin += (Math.Sin(phase_rad / 2) * 2);                                 // Sr
                        sum_sin_sin += (Math.Sin(phase_rad / 2) * 2) * (float)(Math.Sin(phase_rad / 2) * 2);	// Srap
                        sum_sin_nij += (Math.Sin(phase_rad / 2) * 2) * Nc_asymm[i, j];              // Srav
                        sum_nij += Nc_asymm[i, j];                                        // Babs
                        sum_nij2 += Nc_asymm[i, j] * Nc_asymm[i, j];									// Babs2

                    }
                }
            }

            // korrekció számítása
            time_correction = 0;                                                                                // [microsecond]
            // Least-squares intercept of time against chord length; a degenerate fit, e.g. all
            // chords equal, leaves the correction at 0.
            if ((n_course * sum_sin_sin - sum_sin * sum_sin) != 0)
                time_correction = (float)((sum_nij * sum_sin_sin - sum_sin * sum_sin_nij)
                                        / (n_course * sum_sin_sin - sum_sin * sum_sin));
            else time_correction = 0;

            // korrekció alkalmazása és számított idők [Nc_asymm]
            if (time_correction > tc_max)
            {
                time_correction = tc_max;
            }
            else if (time_correction < tc_min)
            {
                time_correction = tc_min;
            };

            // The clamped correction is taken off every off-diagonal time; the diagonal stays 0.
            for (int i = 0; i != xMeresek; ++i)
            {
                for (int j = 0; j != xMeresek; ++j)
                {
                    if (i != j)
                    {
                        Nc_asymm[i, j] = Nc_asymm[i, j] - time_correction;
                    }
                }
            }

            // irregularity corection
            for (int i = 0; i != xMeresek; ++i)
            {
                for (int j = 0; j != xMeresek; ++j)
                {
                    if (i != j)
                    {
                        double delta_phase = Math.Abs(Math.Atan2(plane_coordinates[i].Y, plane_coordinates[i].X) - Math.Atan2(plane_coordinates[j].Y, plane_coordinates[j].X));	// síkbeli szögkülonbség  
                        if (delta_phase > Math.PI) { delta_phase = 2 * Math.PI - delta_phase; }   // ha ez nagyobb mint Pí radián (180°) akkor maximalizáljuk
                        // The factor runs from a for adjacent sensors to 1 for opposite ones, e.g.
                        // a = 0.8 at 90 degrees gives 0.8 + 0.2 * 0.5 = 0.9.
                        Nc_asymm[i, j] = Nc_asymm[i, j] * (a + (1 - a) * Math.Pow(Math.Sin(delta_phase / 2), 2));
                    }
                }
            }

            return Nc_asymm;
        }
    }
}
