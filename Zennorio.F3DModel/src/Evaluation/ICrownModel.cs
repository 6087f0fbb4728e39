namespace Zennorio.F3DModel.Evaluation
{
    /// <summary>
    /// Source of the crown's total area. The Try pattern lets a model report that it cannot supply
    /// a value.
    /// </summary>
    public interface ICrownModel
    {
        /// <summary>
        /// Calculates the total crown area in square meters.
        /// </summary>
        bool TryGetTotalArea(out double areaInSquareMeters);
    }
}
