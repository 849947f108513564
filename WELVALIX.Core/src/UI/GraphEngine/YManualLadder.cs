/*
 * Steps or snaps a manual Y value along the 1, 2, 2.5, 5 mantissas of each decade. Decade and
 * mantissa are taken from log10, so values off the ladder move to the next rung in the chosen
 * direction.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Manual Y-axis step helpers on a per-decade ladder:
///   1, 2, 2.5, 5, 10, 20, 25, 50, ...
/// </summary>
public static class YManualLadder
{
    private static readonly double[] _ladder =
    {
        1.0, 2.0, 2.5, 5.0
    };

    /// <summary>
    /// Arrow-up: the next ladder value above the current one.
    /// Non-positive/NaN/Infinity input returns 1.0.
    /// </summary>
    public static double StepUp(double current)
    {
        if (current <= 0 || double.IsNaN(current) || double.IsInfinity(current))
            return 1.0;

        double decade = Math.Pow(10.0, Math.Floor(Math.Log10(current)));
        double mant = current / decade;

        foreach (double mantissa in _ladder)
        {
            // Example: 2.5 steps up to 5, and 3 also steps up to 5. A value of 7 finds no larger
            // mantissa, so the line below returns 10.
            if (mantissa > mant + 1e-12)
                return mantissa * decade;
        }
        return _ladder[0] * (decade * 10.0);
    }

    /// <summary>
    /// Arrow-down: the next ladder value below the current one.
    /// Non-positive/NaN/Infinity input returns 1.0.
    /// </summary>
    public static double StepDown(double current)
    {
        if (current <= 0 || double.IsNaN(current) || double.IsInfinity(current))
            return 1.0;

        double decade = Math.Pow(10.0, Math.Floor(Math.Log10( current)));
        double mant = current / decade;

        for (int i = _ladder.Length - 1; i >= 0; i--)
        {
            // Example: 7 steps down to 5. For 1 no smaller mantissa exists in its decade, so the
            // line below returns 5 × 0.1 = 0.5.
            if (_ladder[i] < mant - 1e-12)
                return _ladder[i] * decade;
        }
        return _ladder[_ladder.Length - 1] * (decade / 10.0);
    }

    /// <summary>
    /// Snap a value to the nearest ladder value, considering the current decade and
    /// its neighbours. Ties: the larger candidate wins.
    /// Non-positive/NaN/Infinity input returns 1.0.
    /// </summary>
    public static double SnapToNearest(double current)
    {
        if (current <= 0 || double.IsNaN(current) || double.IsInfinity(current))
            return 1.0;

        double decade = Math.Pow(10.0, Math.Floor(Math.Log10(current)));

        // Candidates: top of the decade below, every ladder value in this decade,
        // and the bottom of the decade above.
        double best = double.NaN;
        double bestDist = double.MaxValue;
        // Moves to a candidate only if it is strictly closer. On an equal distance the larger
        // candidate is kept, so 7.5 lies between 5 and 10 and snaps to 10.
        void Consider(double cand)
        {
            double dist = Math.Abs(cand - current);
            if (dist < bestDist - 1e-20)
            {
                best = cand;
                bestDist = dist;
            }
            else if (Math.Abs(dist - bestDist) <= 1e-20 && cand > best)
            {
                best = cand;
            }
        }

        // The neighbouring decades are included because 0.6 is nearer to 0.5 from the decade below
        // than to any value in its own decade, and 9 is nearer to 10 from the decade above.
        Consider(_ladder[_ladder.Length - 1] * (decade / 10.0));
        foreach (double m in _ladder) Consider(m * decade);
        Consider(_ladder[0] * (decade * 10.0));
        return best;
    }
}
