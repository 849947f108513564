/*
 * Rounds a positive maximum up to the next of twelve per-decade steps, for use as an automatic Y
 * bound.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// The fixed Y auto-scale ladder, per decade:
///   1, 1.1, 1.2, 1.3, 1.5, 2, 2.5, 3, 4, 5, 8, 10 (x 10^X)
/// </summary>
public static class YAutoNormalLadder
{
    private static readonly double[] _ladder =
    {
        1.0, 1.1, 1.2, 1.3, 1.5, 2.0, 2.5, 3.0, 4.0, 5.0, 8.0, 10.0
    };

    /// <summary>
    /// Snap a data maximum up to the next ladder value: base = 10^floor(log10(dataMax)),
    /// first ladder value >= dataMax/base scaled by base, else 10*base.
    /// Non-positive/NaN/Infinity input returns 1.0 as a safe placeholder.
    /// </summary>
    public static double SnapMaxToLadder(double dataMax)
    {
        if (dataMax <= 0.0 || double.IsNaN(dataMax) || double.IsInfinity(dataMax))
            return 1.0;

        double floor = Math.Pow(10.0, Math.Floor(Math.Log10(dataMax)));
        // Example: 0.0234 gives floor 0.01 and ratio 2.34, and the first step not below 2.34 is
        // 2.5, so the result is 0.025.
        double ratio = dataMax / floor;

        foreach (double step in _ladder)
        {
            // The tolerance keeps a value already on a step, such as 3, whose ratio may come out a
            // hair above 3.0, from jumping to the next step, 4.
            if (step + 1e-12 >= ratio)
                return step * floor;
        }

        return 10.0 * floor;
    }
}
