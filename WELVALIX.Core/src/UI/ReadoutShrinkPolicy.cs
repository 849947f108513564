/*
 * Computes a font scale that shrinks long readout strings in inverse proportion to their length,
 * between 1.0 and 0.5.
 */
using System;

namespace WELVALIX.Core.UI;

/// <summary>
/// Scale factor for the value readout's font size: readouts longer than
/// <see cref="TargetChars"/> characters shrink linearly, down to
/// <see cref="MinFactor"/>.
/// </summary>
public static class ReadoutShrinkPolicy
{
    /// <summary>Threshold above which the linear-shrink branch activates.</summary>
    public const int TargetChars = 9;

    /// <summary>
    /// Floor on the scale factor.
    /// </summary>
    public const double MinFactor = 0.5;

    /// <summary>
    /// Returned multiplier in [<see cref="MinFactor"/>, 1.0]. Pure function.
    /// </summary>
    public static double Factor(int totalChars)
    {
        if (totalChars <= TargetChars) return 1.0;
        // For example, 12 characters give 9/12 = 0.75, and 20 characters give 0.45, which is
        // raised to 0.5. Zero or negative lengths return 1.0.
        return Math.Max(MinFactor, (double)TargetChars / totalChars);
    }
}
