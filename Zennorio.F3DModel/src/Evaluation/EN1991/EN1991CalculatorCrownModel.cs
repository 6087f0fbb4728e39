/*
 * Computes the area of a symmetric tree crown between two heights, and the height of that slice's
 * centre. The crown is modelled as a rectangle, as a triangle narrowing to a point at the top, or
 * as an ellipse. Each setter rejects zero, so a zero width, height or bottom height means the
 * value was never set, and area queries throw until all three are given. GetAreaBetween shifts the
 * requested range so that the crown bottom is zero, clamps it into the shape, picks the slice
 * formula for the shape and shifts the centre height back. TryGetTotalArea asks for the whole
 * crown span.
 */
using System;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.F3DModel.Evaluation.EN1991
{
    /// <summary>
    /// Utility to calculate the surface area of a crown from basic shapes  (ellipse,  rectangle and triangle) 
    /// This assumes a symmetric tree with the given form.
    /// </summary>
    public class EN1991CalculatorCrownModel : IAreaCalculator, ICrownModel
    {
        /// <summary>
        /// Gets or sets the crown shape
        /// </summary>
        private CalculatorCrownShape crownShape;

        private double width;
        private double height;
        private double crownBottomHeight;

        public CalculatorCrownShape CrownShape
        {
            get => crownShape;
            set
            {
                // Custom is rejected along with undefined values because GetAreaBetween has slice
                // formulas only for Rectangle, Triangle and Ellipse.
                if (!value.Wrap().IsDefined || value == CalculatorCrownShape.Custom) throw new ArgumentException().Store(nameof(value), value);
                crownShape = value;
            }
        }

        public double WidthInMeters
        {
            get => width;
            set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(value), value);
                width = value;
            }
        }

        public double HeightInMeters
        {
            get => height;
            set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(value), value);
                height = value;
            }
        }

        public double CrownBottomHeightInMeters
        {
            get => crownBottomHeight;
            set
            {

                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(value), value);
                crownBottomHeight = value;
            }
        }
        

        #region Private methods

        /// <summary>
        /// Gives the area of an ellipse of full height a and full width b that lies below a
        /// horizontal line at height h above its lowest point, as a·b/4·(acos(1−2h/a) −
        /// (1−2h/a)·sqrt(4h/a − 4h²/a²)). For example, h = a gives π·a·b/4, the whole ellipse, h =
        /// a/2 gives half of it and h = 0 gives zero. An h outside [0, a] makes Acos or Sqrt return
        /// NaN, which is why GetAreaBetween clamps first.
        /// </summary>
        private static double AreaOfPartiallyFilledEllipticalTank(double ellipseWidth,double ellipseHeight,
            double fluidHeight)
        {
            var a = ellipseHeight; // Max height
            var b = ellipseWidth; // Width
            var h = fluidHeight;

            var part1 = (1.0 - 2.0 * h / a);
            var part2 = (h / a);

            var part3 = Math.Sqrt(4.0 * part2 - 4.0 * part2 * part2);

            return a * b / 4.0 * (Math.Acos(part1) - part1 * part3);
        }

        /// <summary>
        /// The slice area is the segment below the top cut minus the segment below the bottom cut.
        /// </summary>
        private static double AreaOfEllipseSlice(double ellipseWidth,double ellipseHeight,double sliceBottomHeight,
            double sliceTopHeight, out double sliceCenterHeight)
        {
            sliceCenterHeight = sliceBottomHeight + (sliceTopHeight - sliceBottomHeight) / 2.0; // Assume center

            return AreaOfPartiallyFilledEllipticalTank(ellipseWidth,ellipseHeight,sliceTopHeight) -
                   AreaOfPartiallyFilledEllipticalTank(ellipseWidth,ellipseHeight,sliceBottomHeight);
        }

        private static double AreaOfTriangle(double width,double height)
        {
            return 0.5 * width * height;
        }

        /// <summary>
        /// The triangle is full width at height 0 and narrows linearly to a point at
        /// triangleHeight. The slice is the triangle above the bottom cut minus the triangle above
        /// the top cut, and its centre is the centroid of the trapezoid that remains. Example:
        /// width 4, height 8 and a slice from 0 to 4 give widths 4 and 2, area 16 − 4 = 12 and
        /// centre 0 + 8/18·4 ≈ 1.78.
        /// </summary>
        private static double AreaOfTriangleSlice(double triangleWidth,double triangleHeight,double sliceBottomHeight,
            double sliceTopHeight, out double sliceCenterHeight)
        {
            // Width at each cut scales with the height left above it, so a cut at the apex has
            // zero width.
            var bottomWidth = (triangleWidth) * (triangleHeight - sliceBottomHeight) / triangleHeight;
            var topWidth = (triangleWidth) * (triangleHeight - sliceTopHeight) / triangleHeight;

            var sliceHeight = sliceTopHeight - sliceBottomHeight;

            // Find the center by taking the ratio of widths and then extrapolate down from the top by taking the same
            // relative amount of the height.
            sliceCenterHeight = sliceBottomHeight + ((bottomWidth + 2*topWidth)/(3*(bottomWidth+topWidth)))*sliceHeight;
            
            return AreaOfTriangle(bottomWidth, triangleHeight - sliceBottomHeight) -
                   AreaOfTriangle(topWidth, triangleHeight - sliceTopHeight);
        }

        private static double AreaOfRectangleSlice(double rectangleWidth,double rectangleHeight,double sliceBottomHeight,
            double sliceTopHeight, out double sliceCenterHeight)
        {
            var sliceHeight = sliceTopHeight - sliceBottomHeight;

            sliceCenterHeight = sliceBottomHeight + sliceHeight/2.0; // Assume center

            return rectangleWidth*sliceHeight;
        }


        #endregion


        #region IAreaCalculator

        /// <summary>
        /// Absolute height of the crown bottom; it is zero only if CrownBottomHeightInMeters was
        /// never set.
        /// </summary>
        public double MinHeightInMeters
        {
            get
            {
                if (CrownBottomHeightInMeters == 0.0)
                {
                    throw new InvalidOperationException("Crown model not fully initialized")
                        .Store(nameof(crownBottomHeight), CrownBottomHeightInMeters);
                }

                return CrownBottomHeightInMeters;
            }
        }


        /// <summary>
        /// Top of the crown, the bottom height plus the crown height; for example, bottom 2 m and
        /// height 6 m give 8 m.
        /// </summary>
        public double MaxHeightInMeters
        {
            get
            {
                if (CrownBottomHeightInMeters == 0.0)
                {
                    throw new InvalidOperationException("Crown model not fully initialized").Store(nameof(crownBottomHeight),
                        CrownBottomHeightInMeters);
                }

                return CrownBottomHeightInMeters + HeightInMeters;
            }
        }

        /// <summary>
        /// Returns the crown area between two absolute heights and, through centerHeight, the
        /// absolute height of the slice centre. Example: a rectangle 4 m wide and 6 m tall with its
        /// bottom at 2 m, asked for 1 to 5 m, is normalised to −1..3 and clamped to 0..3, giving
        /// area 4·3 = 12 m² and centre 1.5 + 2 = 3.5 m.
        /// </summary>
        public double GetAreaBetween(double minHeight, double maxHeight, out double centerHeight)
        {
            if (WidthInMeters == 0.0 || HeightInMeters == 0.0 || CrownBottomHeightInMeters == 0.0)
            {
                throw new InvalidOperationException("Crown model not fully initialized")
                    .Store("shape", CrownShape)
                    .Store(nameof(width), WidthInMeters)
                    .Store(nameof(height), HeightInMeters)
                    .Store(nameof(crownBottomHeight), CrownBottomHeightInMeters);
            }

            minHeight = minHeight - MinHeightInMeters; // Normalize to start at 0
            maxHeight = maxHeight - MinHeightInMeters;
    
            // Both ends are clamped into the shape, so a range lying wholly outside the crown
            // becomes an empty slice at its edge and yields no area.
            minHeight = Math.Min(HeightInMeters, Math.Max(0, minHeight)); // Clamp to shape height (being below will yield no thickness)
            maxHeight = Math.Max(0, Math.Min(HeightInMeters, maxHeight));

            double areaBetween;
            // Each slice helper gives its centre relative to the crown bottom, and the step after
            // the switch shifts it back.
            switch (CrownShape)
            {
                case CalculatorCrownShape.Rectangle:
                    areaBetween = AreaOfRectangleSlice(WidthInMeters, HeightInMeters, minHeight, maxHeight, out centerHeight);
                    break;
                case CalculatorCrownShape.Triangle:
                    areaBetween = AreaOfTriangleSlice(WidthInMeters, HeightInMeters, minHeight, maxHeight, out centerHeight);
                    break;
                case CalculatorCrownShape.Ellipse:
                    areaBetween = AreaOfEllipseSlice(WidthInMeters, HeightInMeters, minHeight, maxHeight, out centerHeight);
                    break;
                default:
                    throw new NotSupportedException().Store(nameof(crownShape), CrownShape);
            }

            centerHeight = centerHeight + MinHeightInMeters; // De-normalize

            return areaBetween;
        }
        #endregion
        #region ICrownModel

        /// <summary>
        /// Returns true whenever it returns at all; if any dimension is unset, GetAreaBetween
        /// throws InvalidOperationException instead.
        /// </summary>
        public bool TryGetTotalArea(out double areaInSquareMeters)
        {
            areaInSquareMeters = GetAreaBetween(MinHeightInMeters,MaxHeightInMeters,out _);
            return true;
        }
        #endregion
    }
}
