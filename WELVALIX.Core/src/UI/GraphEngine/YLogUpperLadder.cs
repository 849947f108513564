/*
 * Steps the upper bound of a log Y axis through twelve fixed decades. Both directions move by one
 * rung from the current value.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Fixed decade ladder for the upper bound of a logarithmic Y axis:
///   100f, 1p, 10p, 100p, 1n, 10n, 100n, 1µ, 10µ, 100µ, 1m, 10m
/// </summary>
public static class YLogUpperLadder
{
    private static readonly double[] _fixed =
    {
        1e-13, 1e-12, 1e-11, 1e-10, 1e-9, 1e-8, 1e-7, 1e-6, 1e-5, 1e-4, 1e-3, 1e-2
    };

    /// <summary>Arrow-up: next higher ladder value, clamped at the top.</summary>
    public static double? StepUp(double? current)
    {
        // With no current value, StepUp starts at the lowest rung, 1e-13, and StepDown starts at
        // the highest rung, 1e-2.
        if (!current.HasValue)
            return _fixed[0];   // default = lowest ladder value

        for (int i = 0; i < _fixed.Length - 1; i++)
        {
            // Finds the first rung above current, so 3e-9 steps up to 1e-8. A value below 1e-13
            // skips straight to 1e-12.
            if (current.Value < _fixed[i + 1] - 1e-20)
                return _fixed[i + 1];
        }
        return _fixed[_fixed.Length - 1]; // clamp at the top
    }

    /// <summary>Arrow-down: next lower ladder value; returns null at the bottom of the ladder.</summary>
    public static double? StepDown(double? current)
    {
        if (!current.HasValue)
            return _fixed[_fixed.Length - 1];
        if (current.Value > _fixed[_fixed.Length - 1] + 1e-20)
            return _fixed[_fixed.Length - 1];
        for (int i = _fixed.Length - 1; i > 0; i--)
        {
            // A value above the top rung, such as 1, steps down to 1e-2. At 1e-13 no lower rung
            // exists, so the result is null.
            if (current.Value > _fixed[i - 1] + 1e-20)
                return _fixed[i - 1];
        }
        return null; // already at the fixed floor
    }
}
