/*
 * Computes the wind drag force on a tree and its moment about a given height. SetCrownModel or the
 * TrySet methods supply the crown area and centre height, and TrySet methods supply the drag
 * factor and wind speed. TrunkAreaCalculator supplies the trunk area. All of these must be set
 * before CalculateWindForce, which validates them, adds crown and trunk area and applies F = Cd ·
 * A · ρ/2 · v². CalculateMomentum multiplies that force by its lever arm above the layer height.
 */
using System;
using Zennorio.F3DModel.Evaluation.EN1991;
using Mechanical.Conditions;
using Mechanical.Core;

namespace Zennorio.F3DModel.Evaluation.Uniform
{
    public class UniformWindModel : IWindModel
    {
        /// <summary>
        /// Used as the density ρ in the dynamic pressure term ρ/2 · v².
        /// </summary>
        const double RhoAir = 1.2754;

        private double dragFactor;
        private double area;
        private double windVelocity;
        private double centerHeight;

        public double DragFactor
        {
            get => dragFactor;
            private set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(dragFactor), value);
                if (value > 1) throw new ArgumentOutOfRangeException().Store(nameof(value), value);
                dragFactor = value;
            }
        }

        /// <summary>
        /// Any exception from the validating setter becomes false. The stored value stays unchanged
        /// because the assignment only happens after validation passes, and the other TrySet
        /// methods follow the same pattern.
        /// </summary>
        public bool TrySetDragFactor(double value)
        {
            try
            {
                DragFactor = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public double CrownAreaInSquareMeters
        {
            get => area;
            private set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(area), value);
                area = value;
            }
        }

        public bool TrySetCrownAreaInSquareMeters(double value)
        {
            try
            {
                CrownAreaInSquareMeters = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public double WindVelocityInMeterPerSeconds
        {
            get => windVelocity;
            private set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(windVelocity), value);
                windVelocity = value;
            }
        }

        public bool TrySetWindVelocityInMeterPerSeconds(double value)
        {
            try
            {
                WindVelocityInMeterPerSeconds = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public double CrownCenterHeightInMeters
        {
            get => centerHeight;
            private set
            {
                StaticalAnalysis.ThrowIfInfinityNaNOrNonPositive(nameof(centerHeight), value);
                centerHeight = value;
            }
        }

        public bool TrySetCrownCenterHeightInMeters(double value)
        {
            try
            {
                CrownCenterHeightInMeters = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private IAreaCalculator trunkAreaCalculator;

        public IAreaCalculator TrunkAreaCalculator
        {
            get => trunkAreaCalculator;
            set
            {
                Ensure.That(value).NotNull();
                trunkAreaCalculator = value;
            }
        }

        public void CalculateWindForce(out double forceInNewtons, out double heightInMeters)
        {
            // Assigning each property to itself reruns its setter's checks. A value never set, and
            // so still zero, or a missing trunk calculator therefore throws here before any
            // arithmetic.
            DragFactor = DragFactor;
            CrownAreaInSquareMeters = CrownAreaInSquareMeters;
            WindVelocityInMeterPerSeconds = WindVelocityInMeterPerSeconds;
            CrownCenterHeightInMeters = CrownCenterHeightInMeters;
            TrunkAreaCalculator = TrunkAreaCalculator;

            var trunkArea = TrunkAreaCalculator.GetAreaBetween(TrunkAreaCalculator.MinHeightInMeters,
                TrunkAreaCalculator.MaxHeightInMeters, out var trunkCenterHeight);
            var area = CrownAreaInSquareMeters + trunkArea;
            
            var wind = WindVelocityInMeterPerSeconds;
            var dragCoefficient = DragFactor;

            // Example: Cd 0.5, crown 8 m² plus trunk 2 m² and wind 20 m/s give 0.5 · 10 · 0.6377 ·
            // 400 ≈ 1275.4 N, reported as acting at the crown centre height.
            forceInNewtons = dragCoefficient * area * (RhoAir / 2) * (wind * wind);
            heightInMeters = CrownCenterHeightInMeters;
        }

        public double CalculateMomentum(double layerHeightInMeters)
        {
            Ensure.That(layerHeightInMeters).NotInfinityOrNaN().NonNegative();

            double dragForce;
            double forceHeight;

            CalculateWindForce(out dragForce, out forceHeight);

            // The lever arm is the force height minus the layer height, so a layer above the crown
            // centre gives a negative result. For example, 1275.4 N at 8 m about a layer at 2 m
            // gives 7652.4 N·m.
            return (forceHeight - layerHeightInMeters) * dragForce;
        }

        public void SetCrownModel(ICrownModel crownModel)
        {
            if (crownModel.NullReference()) throw new ArgumentNullException().StoreFileLine();

            // Center height is read per concrete type. Any other ICrownModel, or one without a
            // center height, is rejected before its area is stored.
            if (crownModel is ManualCrownModel manualModel)
            {
                CrownCenterHeightInMeters = manualModel.CrownCenterHeightInMeters;
            }
            else if (crownModel is UniformCalculatorCrownModel calculatorModel)
            {
                CrownCenterHeightInMeters = calculatorModel.CrownCenterHeightInMeters;
            }
            else
            {
                throw new ArgumentException("Unknown crown model!").Store("crownModelType", crownModel.GetType());
            }

            // If the model reports no area, the previous crown area is kept, although the centre
            // height has already been replaced.
            if (crownModel.TryGetTotalArea(out var area))
            {
                CrownAreaInSquareMeters = area;
            }
        }
    }
}
