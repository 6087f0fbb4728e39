/*
 * Names the two wind model choices: uniform and EN1991.
 */
namespace Zennorio.F3DModel.Evaluation
{
    public enum WindModel
    {
        Uniform,
        EN1991
    }
}
