/*
 * Declares bit-flag crown model kinds, each a distinct bit, with two union masks, plus a separate
 * four-value crown shape enum.
 */
namespace Zennorio.F3DModel.Evaluation
{
    using System;

    [Flags]
    public enum CrownModel
    {
        Manual = 1 << 0,
        Calculator = 1 << 1,
        Drawn = 1 << 2,

        EN1991CrownModels = Calculator | Drawn,
        UniformCrownModels = Manual | EN1991CrownModels
    }

    public enum CalculatorCrownShape
    {
        Ellipse,
        Triangle,
        Rectangle,
        Custom
    }
}
