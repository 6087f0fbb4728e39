/*
 * Contract for computing area over a height range, with its centre height, within bounds.
 */
namespace Zennorio.F3DModel.Evaluation.EN1991
{
    public interface IAreaCalculator
    {
        double MinHeightInMeters { get; }

        double MaxHeightInMeters { get; }

        double GetAreaBetween(double minHeight, double maxHeight, out double centerHeight);
    }
}
