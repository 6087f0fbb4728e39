/*
 * Condenses the filtered measurement rows into per-pair statistics in microseconds. For each
 * sender i, row selection[i] holds repeated time rows indexed by receiver j. The mean for each
 * pair is computed first, because both later steps read it. The other two outputs are the sample
 * standard deviation around that mean and, for each sensor, the RMS difference between its i→j and
 * j→i means.
 */
using Mechanical.Collections;
using Mechanical.Conditions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Zennorio.SerialPort.Zennorio3D;
using System;
using System.Collections.Generic;

namespace Zennorio.F3DModel.Velocity
{
    internal static class TimeProcessor
    {
        internal static void Process(
            List<AutoRowFilter.Result> selection,
            out Matrix<double> asymm_avg_times,
            out Matrix<double> asymm_std_devs,
            out double[] symm_differences
            )
        {
            Ensure.That(selection).NotNullEmptyOrSparse();

            asymm_avg_times = CalcAsymmAvgTimes(selection);

            asymm_std_devs = CalcAsymmStdDevs(selection, asymm_avg_times);

            symm_differences = CalcSymmDifferences(asymm_avg_times);      // Direction of Propagation is assumed to be constant within the given course of measurement
        }

        static Matrix<double> CalcAsymmAvgTimes(List<AutoRowFilter.Result> selection)
        {
            var asymm_avg_times = new DenseMatrix(selection.Count, selection.Count);

            for (int i = 0; i < selection.Count; i++)
            {
                for (int j = 0; j < selection.Count; j++)
                {
                    if (i != j)
                    {
                        // The mean for pair (i, j) uses only sender i's rows, so [i, j] and [j, i]
                        // generally differ. For example, rows with 100 and 104 µs give 102.
                        var rows = selection[i].RowsNear;

                        for (int k = 0; k < rows.Count; k++)
                            asymm_avg_times[i, j] += rows[k][j].Value.ToMicroseconds();
                        asymm_avg_times[i, j] /= rows.Count;                                                // a mintavétel átlaga [microsecond]
                    }
                    else asymm_avg_times[i, j] = 0;                                           // a "főátlóban" nincs érték
                }
            }
            return asymm_avg_times;
        }

        private static Matrix<double> CalcAsymmStdDevs(List<AutoRowFilter.Result> selection, Matrix<double> asymm_avgs)
        {
            var asymm_std_devs = new DenseMatrix(selection.Count, selection.Count);

            for (int i = 0; i < selection.Count; i++)
            {
                // A single row would make the n - 1 divisor zero, so its deviations are set to 0
                // instead.
                if (selection[i].RowsNear.Count > 1)    // if there is mor than one timerow
                {
                    for (int j = 0; j < selection.Count; j++)
                    {
                        var rows = selection[i].RowsNear;

                        for (int k = 0; k < rows.Count; k++)                                // for every timerow
                        {
                            double asymm_diff = asymm_avgs[i, j] - rows[k][j].Value.ToMicroseconds();
                            asymm_std_devs[i, j] += asymm_diff * asymm_diff;
                        }
                        // The n - 1 divisor gives the sample deviation. For example, 100 and 104
                        // around 102 give (4 + 4) / 1 = 8, and √8 ≈ 2.83 µs.
                        asymm_std_devs[i, j] /= (rows.Count - 1);                            // aztán az si konkrét számítása kifejezést normalizáljuk
                        asymm_std_devs[i, j] = Math.Sqrt(asymm_std_devs[i, j]);		        // végül gyököt mint hibát belőle [microsecond]
                    }
                }
                else
                {
                    for (int j = 0; j < selection.Count; j++)
                    {
                        asymm_std_devs[i, j] = 0;                                   // egyetlen idősorból nem számolható szórás
                    }
                }
            }
            return asymm_std_devs;
        }

        static double[] CalcSymmDifferences(Matrix<double> asymm_avgs)
        {
            var symm_differences = new double[asymm_avgs.RowCount];
            for (int i = 0; i < symm_differences.Length; i++)
            {
                symm_differences[i] = 0;
                for (int j = 0; j < symm_differences.Length; j++)
                {
                    // The diagonal adds 0 but is still counted in the divisor below, so each
                    // sensor is averaged over all n entries.
                    double symm_diff = asymm_avgs[i, j] - asymm_avgs[j, i];
                    symm_differences[i] += symm_diff * symm_diff;
                }
                // RMS over the row: for n = 3 with differences 0, 3 and 4, (0 + 9 + 16) / 3 ≈
                // 8.33, and the square root is ≈ 2.89 µs.
                symm_differences[i] /= symm_differences.Length;
                symm_differences[i] = Math.Sqrt(symm_differences[i]);
            }

            return symm_differences;
        }
    }
}
