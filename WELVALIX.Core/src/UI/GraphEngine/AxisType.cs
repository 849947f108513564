/*
 * Numeric values are explicit and out of declaration order: Time is 3, Phase is 4.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>Axis scale type.</summary>
public enum AxisType
{
    Linear = 0,
    Logarithmic = 1,
    Decibel = 2,
    Phase = 4,
    Time = 3,
    SymmetricLogarithmic = 5, // symmetric-log
}
