/*
 * Estimates a crown's area as width × height × a fill factor, the share of the bounding rectangle
 * that the shape covers. The factor is π/4 for an ellipse, 1/2 for a triangle, 1 for a rectangle,
 * and adjustable for Custom. Setting CrownShape replaces the factor with that shape's preset, so
 * CustomFactor must be set after choosing Custom and is lost if the shape is set again. The centre
 * height is stored for UniformWindModel.SetCrownModel and plays no part in the area.
 */
using System;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.F3DModel.Evaluation.Uniform
{
    public class UniformCalculatorCrownModel : ICrownModel
    {
        private CalculatorCrownShape crownShape;
        private double width;
        private double height;
        /// <summary>
        /// The factor starts at the ellipse value, π/4 ≈ 0.785, until CrownShape is assigned.
        /// </summary>
        private double customFactor = GetCustomFactor(CalculatorCrownShape.Ellipse);
        private double centerHeight;

        public CalculatorCrownShape CrownShape
        {
            get => crownShape;
            set
            {
                if (!value.Wrap().IsDefined) throw new ArgumentException().Store(nameof(value), value);
                crownShape = value;
                customFactor = GetCustomFactor(CrownShape);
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

        /// <summary>
        /// Accepted only in (0, 1] and only while the shape is Custom, since GetCustomFactor fixes
        /// every other shape's factor.
        /// </summary>
        public double CustomFactor
        {
            get => customFactor;
            set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(value), value);
                if (value > 1) throw new ArgumentOutOfRangeException().Store(nameof(value), value);
                if (CrownShape != CalculatorCrownShape.Custom)
                    throw new InvalidOperationException().Store(nameof(crownShape), CrownShape);
                customFactor = value;
            }
        }

        public double CrownCenterHeightInMeters
        {
            get => centerHeight;
            set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(centerHeight), value);
                centerHeight = value;
            }
        }

        private static double GetCustomFactor(CalculatorCrownShape shape)
        {
            switch (shape)
            {
                case CalculatorCrownShape.Ellipse:
                    return Math.PI / 4;
                case CalculatorCrownShape.Triangle:
                    return 1.0 / 2;
                case CalculatorCrownShape.Rectangle:
                    return 1;
                case CalculatorCrownShape.Custom:
                    return 0.79;
            }

            throw new NotSupportedException().Store(nameof(shape), shape);
        }

        /// <summary>
        /// A width or height that is still zero was never set, so the area is reported as NaN with
        /// false. Example: an ellipse 4 m wide and 6 m tall gives 24 · 0.785 ≈ 18.85 m².
        /// </summary>
        public bool TryGetTotalArea(out double areaInSquareMeters)
        {
            if (WidthInMeters == 0 || HeightInMeters == 0)
            {
                areaInSquareMeters = double.NaN;
                return false;
            }

            areaInSquareMeters = WidthInMeters * HeightInMeters * CustomFactor;
            return true;
        }
    }
}
