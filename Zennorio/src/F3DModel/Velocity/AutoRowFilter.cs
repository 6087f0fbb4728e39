/*
 * Groups a layer's readings by tapped sensor and, for each sensor, keeps only the readings whose
 * timings lie close to the most central reading of that group. SelectRows runs over sensor IDs 1
 * to SensorCount and collects the matching rows. It scores each row by its summed RMS distance to
 * the others, takes the lowest-scoring row as the reference, and puts every row within
 * autoFilterLimit of it into a Result. The returned list holds one Result per sensor in ID order,
 * so sensor k sits at index k-1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Mechanical.Collections;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;
using Mechanical.Conditions;

using Zennorio.SerialPort.Zennorio3D;

namespace Zennorio.F3DModel.Velocity
{
    internal static class AutoRowFilter
    {
        /// <summary>
        /// Returns the root-mean-square difference of the two rows' entries in microseconds. Rows
        /// of different length score double.MaxValue, so they pass no limit below that value.
        /// Example: entries 10 and 20 against 13 and 24 give squared deltas 9 and 16, then 25/2 =
        /// 12.5, and the result is about 3.54.
        /// </summary>
        static double EuclidianDistance(F3DTimeRow row1, F3DTimeRow row2)
        {
            if (row1.Count != row2.Count) return double.MaxValue;

            double delta, sum = 0;

            for (int i = 0; i != row1.Count; i++)
            {
                if (row1[i] == null || row2[i] == null)
                {
                    // Nulls not expected, since the distance is
                    // calculated on the same tapping points.
                    throw new ArgumentException("Invalid distance!")
                        .Store("row1", row1)
                        .Store("row2", row2)
                        .Store("i", i);
                }

                delta = F3DRawData.ToMicroseconds(row1[i].Value) - F3DRawData.ToMicroseconds(row2[i].Value);
                sum += delta * delta;
            }

            return Math.Sqrt(sum / row1.Count);
        }

        public sealed class Result
        {
            /// <summary>
            /// SelectRows fills this list, and callers read the rows through RowsNear.
            /// </summary>
            internal readonly List<F3DTimeRow> Rows;

            private readonly ReadOnlyList.Base<F3DTimeRow> readOnlyRows;

            public Result()
            {
                this.Rows = new List<F3DTimeRow>();
                this.readOnlyRows = new ReadOnlyList.Wrapper<F3DTimeRow>(this.Rows);
            }

            public ReadOnlyList.Base<F3DTimeRow> RowsNear => this.readOnlyRows;
        }

        public static List<Result> SelectRows(Layer layer, double autoFilterLimit)
        {
            Ensure.That(layer).NotNull();

            var results = new List<Result>();

            var sensorRows = new List<F3DTimeRow>();
            var movingAvgDists = new List<double>();

            for (int sensorID = 1; sensorID <= layer.SensorCount; sensorID++)
            {
                sensorRows.Clear();
                for (int i = 0; i < layer.Readings.Count; i++)
                {
                    if (layer.Readings[i].TappedSensorID == sensorID)
                    {
                        sensorRows.Add(layer.Readings[i]);
                    }
                }

                movingAvgDists.Clear();
                for (int i = 0; i < sensorRows.Count; i++)
                {
                    double avgDist = 0;
                    for (int j = 0; j < sensorRows.Count; j++)
                    {
                        if (i == j) continue;

                        avgDist += EuclidianDistance(sensorRows[i], sensorRows[j]);
                    }
                    // Divides by the full row count, the row itself included, so a row with
                    // distances 2 and 4 to two others scores 6/3 = 2. The same divisor applies to
                    // every row, so it does not change which row is lowest.
                    avgDist /= sensorRows.Count;
                    movingAvgDists.Add(avgDist);
                }

                // A sensor with no readings leaves movingAvgDists empty and gets an empty Result.
                var minimalAvgDist = movingAvgDists.Count != 0 ? movingAvgDists[0] : 0;
                var minimalAvgDistIndex = 0;
                // The strict comparison keeps the first row on ties. Example: pairwise distances
                // a-b 2, a-c 4 and b-c 6 give scores 2, 2.67 and 3.33, so a becomes the reference.
                for (int i = 1; i < sensorRows.Count; i++)
                {
                    if (movingAvgDists[i] < minimalAvgDist)
                    {
                        minimalAvgDist = movingAvgDists[i];
                        minimalAvgDistIndex = i;
                    }
                }

                var result = new Result();

                for (int i = 0; i < sensorRows.Count; i++)
                {
                    // The reference row has distance 0 to itself, so any non-negative limit keeps
                    // it. With limit 3 in the example, b (distance 2) stays and c (distance 4) is
                    // dropped.
                    if (EuclidianDistance(sensorRows[i], sensorRows[minimalAvgDistIndex]) <= autoFilterLimit)
                    {
                        result.Rows.Add(sensorRows[i]);
                    }
                }

                results.Add(result);
            }

            return results;
        }
    }
}
