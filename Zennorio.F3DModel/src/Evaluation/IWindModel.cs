namespace Zennorio.F3DModel.Evaluation
{
    public interface IWindModel
    {
        /// <summary>
        /// Gives the total force and the height at which it acts, both as out values.
        /// </summary>
        void CalculateWindForce(out double forceInNewtons, out double heightInMeters);

        /// <summary>
        /// Calculates the momentum in NewtonMeters at the <paramref name="layerHeightInMeters"/> which the wind attacks from.
        /// </summary>
        double CalculateMomentum(double layerHeightInMeters);
    }
}
