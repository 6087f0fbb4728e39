/*
 * Builds a piecewise-linear trunk diameter profile over height and integrates it to give the side
 * area of a height slice and that slice's area-weighted centre height. The constructor validates
 * the paired arrays, keeps the widest diameter per repeated height, sorts by height and pads the
 * profile down to ground and up to the crown base. GetAreaBetween then clips each segment to the
 * slice and sums trapezoids.
 */
namespace Zennorio.F3DModel.Evaluation.EN1991
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Mechanical.Collections;
    using Mechanical.Conditions;
    using Mechanical.Core;

    public class TrunkAreaCalculator : IAreaCalculator
    {
        /// <summary>
        /// Profile points in ascending, unique height order; the first is always at height 0.
        /// </summary>
        private readonly WidthAtHeight[] values;

        /// <summary>
        /// Both arrays must be non-empty and equally long with finite non-negative entries; the
        /// crown bottom height must be finite and positive.
        /// </summary>
        public TrunkAreaCalculator(double[] layerHeightsInMeters, double[] layerDiametersInMeters, double crownBottomHeightInMeters)
        {
            Ensure.That(layerHeightsInMeters).NotNullOrEmpty();
            Ensure.That(layerDiametersInMeters).NotNullOrEmpty();

            if (layerHeightsInMeters.Length != layerDiametersInMeters.Length)
            {
                throw new ArgumentException("The layer heights and diameters must have the same number of elements!").Store(
                    "numLayerHeights", layerHeightsInMeters.Length).Store("numLayerDiameters", layerDiametersInMeters.Length);
            }

            StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive("crownBottomHeight", crownBottomHeightInMeters);
            
            for (int i = 0; i < layerHeightsInMeters.Length; i++)
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNegative(
                    SafeString.InvariantFormat("layerHeights_{0}", i), layerHeightsInMeters[i]);
                StaticalAnalysis.ThrowIfInfinityNaNOrNegative(
                    SafeString.InvariantFormat("layerDiameters_{0}", i), layerDiametersInMeters[i]);
            }

            var valuesList = new List<WidthAtHeight>();
            for (int i = 0; i < layerHeightsInMeters.Length; i++)
            {
                valuesList.Add(new WidthAtHeight(layerDiametersInMeters[i], layerHeightsInMeters[i]));
            }

            // Collapses points sharing a height to the one with the largest diameter, so each
            // height appears once and no segment has zero height.
            valuesList =
                valuesList.GroupBy(x => x.Height)
                    .Select(g => g.OrderBy(x => x.Width).Last())
                    .ToList();
            
            // Segments are formed from neighbouring points, so GetAreaBetween relies on ascending
            // height order.
            valuesList.Sort((x, y) => x.Height.CompareTo(y.Height));

            // Heights are non-negative here, so after this insert the profile always starts at 0;
            // e.g. a lowest layer of 0.4 m at 1.5 m gains a 0.4 m point at 0.
            var addMissingBottomDiameter = valuesList[0].Height > 0;
            // Points above the crown bottom are kept; padding only extends a profile that stops
            // short of it.
            var addMissingTopDiameter = valuesList[valuesList.Count - 1].Height < crownBottomHeightInMeters;

            if (addMissingBottomDiameter)
            {
                // Add a second one of the first with the same diameter, at the lowest point (bottom of trunk).
                valuesList.Insert(0, new WidthAtHeight(valuesList[0].Width, 0));
            }

            if (addMissingTopDiameter)
            {
                // Add a second one of the last with the same diameter, at the top of the trunk.
                valuesList.Add(new WidthAtHeight(valuesList[valuesList.Count - 1].Width, crownBottomHeightInMeters));
            }

            values = valuesList.ToArray();
        }

        /// <summary>
        /// Always 0, since the constructor pads the profile down to the ground.
        /// </summary>
        public double MinHeightInMeters => this.values[0].Height;

        public double MaxHeightInMeters => this.values[this.values.Length - 1].Height;

        /// <summary>
        /// Returns 0, if the slice has no height.
        /// </summary>
        public double GetAreaBetween(double sliceMinHeight, double sliceMaxHeight, out double centerHeight)
        {
            // The slice end must be positive, so a zero-height slice at ground level throws
            // instead of returning 0.
            StaticalAnalysis.ThrowIfInfinityNaNOrNegative("sliceMinHeight", sliceMinHeight);
            StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive("sliceMaxHeight", sliceMaxHeight);

            // Only the upper end needs a bound check, because sliceMinHeight is non-negative and
            // the profile starts at 0.
            if (sliceMaxHeight > this.MaxHeightInMeters)
            {
                throw new ArgumentException().Store("sliceMaxHeight", sliceMaxHeight).Store("MaxHeightInMeters", this.MaxHeightInMeters);
            }

            if (sliceMinHeight > sliceMaxHeight)
            {
                throw new ArgumentException().Store("sliceMinHeight", sliceMinHeight).Store("sliceMaxHeight", sliceMaxHeight);
            }

            // An empty slice has no centroid, so the centre is reported as NaN.
            if (sliceMinHeight == sliceMaxHeight)
            {
                centerHeight = double.NaN;
                return 0.0;
            }

            double totalArea = 0;
            double weightedCenterSum = 0;

            for (int i = 1; i < this.values.Length; i++)
            {
                var widthAtHeightBiggerHeight = this.values[i];
                var widthAtHeightSmallerHeight = this.values[i - 1];

                double heightBiggerHeight = widthAtHeightBiggerHeight.Height;
                double heightSmallerHeight = widthAtHeightSmallerHeight.Height;

                // Strict comparisons skip segments that only touch the slice at an endpoint and
                // would add zero area.
                if (sliceMinHeight < heightBiggerHeight && heightSmallerHeight < sliceMaxHeight)
                {
                    double minHeightInsideInterval = Math.Max(heightSmallerHeight, sliceMinHeight);
                    double maxHeightInsideInterval = Math.Min(heightBiggerHeight, sliceMaxHeight);
                    double insideSliceHeight = maxHeightInsideInterval - minHeightInsideInterval;

                    double fullHeight = heightBiggerHeight - heightSmallerHeight;
                    double fullWidthBig = widthAtHeightBiggerHeight.Width;
                    double fullWidthSmall = widthAtHeightSmallerHeight.Width;

                    // Widths at the clipped ends are interpolated along the segment, measured from
                    // its lower point.
                    var insideSliceWidthUpper = GetTrapezoidWidthAtHeight(
                        fullWidthSmall, fullWidthBig, fullHeight, (maxHeightInsideInterval - heightSmallerHeight));

                    var insideSliceWidthLower = GetTrapezoidWidthAtHeight(
                        fullWidthSmall, fullWidthBig, fullHeight, (minHeightInsideInterval - heightSmallerHeight));

                    // Example: segment 0.4 m at 0 to 0.2 m at 2, slice 1 to 2: widths 0.3 and 0.2,
                    // area 0.25 m², centroid 0.467 m above 1, so centre 1.467 m.
                    double result = GetTrapezoidArea(insideSliceWidthLower, insideSliceWidthUpper, insideSliceHeight);

                    totalArea += result;

                    double centerHeightFromTrapezoidBottom = GetTrapezoidCentroidHeightFromBottom(insideSliceWidthLower, insideSliceWidthUpper, insideSliceHeight);
                    // The slice centre is the area-weighted mean of the segment centroids.
                    weightedCenterSum += result * (minHeightInsideInterval + centerHeightFromTrapezoidBottom);
                }
            }

            centerHeight = weightedCenterSum / totalArea;
            return totalArea;
        }

        /// <summary>
        /// Mean of the parallel sides times height.
        /// </summary>
        private static double GetTrapezoidArea(double bottomWidth, double topWidth, double height)
        {
            return ((bottomWidth + topWidth) / 2) * height;
        }

        /// <summary>
        /// This function calculates the width of a trapezoid at height "partialHeight" above the bottom.
        /// </summary>
        private static double GetTrapezoidWidthAtHeight(
            double bottomWidth, double topWidth, double fullHeight, double partialHeight)
        {
            // Linear interpolation from bottomWidth at x = 0 to topWidth at x = c; e.g. a 0.4, b
            // 0.2, c 2, x 1 gives 0.3.
            double a = bottomWidth;
            double b = topWidth;
            double c = fullHeight;
            double x = partialHeight;
            return ((c - x) * (a - b) / c) + b;
        }

        /// <summary>
        /// The formula uses Y as height from bottom aka our value.
        /// </summary>
        private static double GetTrapezoidCentroidHeightFromBottom(double bottomWidth, double topWidth, double fullHeight)
        {
            // Distance of the centroid above the bottomWidth side; a triangle (topWidth 0) gives
            // fullHeight / 3, a rectangle fullHeight / 2.
            return ((bottomWidth + (2 * topWidth)) / (3 * (topWidth + bottomWidth))) * fullHeight;
        }

        /// <summary>
        /// One profile point: a diameter, stored as Width, at a height above ground.
        /// </summary>
        private struct WidthAtHeight
        {
            internal readonly double Width;
            internal readonly double Height;

            internal WidthAtHeight(double width, double height)
            {
                this.Width = width;
                this.Height = height;
            }
        }
    }
}
