/*
 * Widens a raw data range outward to multiples of a 1-2-5 step sized from the span. The aim is
 * about six steps across the range, for automatic Y bounds.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Rounds the Y auto-scale PEAKS policy's raw data range OUT to human-readable bounds:
/// whole multiples of a 1-2-5 step chosen from the data span.
/// </summary>
public static class YAutoPeaksRounding
{
    /// <summary>
    /// Round a raw (min, max) data range to nice human-readable bounds. Degenerate
    /// span (min==max) gets a symmetric margin of 10% of |value|, or 0.5 when the
    /// value is zero, so the Y-axis never collapses to an empty range.
    /// NaN/Infinity input: safe placeholder (0, 1).
    /// </summary>
    public static (double min, double max) RoundToNiceBounds(double dataMin, double dataMax)
    {
        if (double.IsNaN(dataMin) || double.IsNaN(dataMax)
            || double.IsInfinity(dataMin) || double.IsInfinity(dataMax))
            return (0.0, 1.0);

        // Reversed input is accepted and swapped, so (9, 2) is treated as (2, 9).
        if (dataMin > dataMax)
            (dataMin, dataMax) = (dataMax, dataMin);

        double span = dataMax - dataMin;
        // Example: (5, 5) has no span, so the margin is 0.5 and the result is (4.5, 5.5).
        if (span < 1e-300)
        {
            // Degenerate single value: 10%-of-|value| margin when non-zero, 0.5 around 0.
            double mag = Math.Abs(dataMin);
            double margin = mag > 0 ? mag * 0.1 : 0.5;
            return (dataMin - margin, dataMax + margin);
        }

        double step = PickStep(span);
        // Floor and ceiling round outward, so the data always lies inside. For example, 0.3..9.7
        // has span 9.4 and step 2, giving (0, 10).
        double lo = Math.Floor(dataMin / step) * step;
        double hi = Math.Ceiling(dataMax / step) * step;
        return (lo, hi);
    }

    /// <summary>
    /// Pick the rounding step: span / 6 rounded to the nearest 1-2-5 value of its decade.
    /// </summary>
    private static double PickStep(double span)
    {
        double raw = span / 6.0;
        double decade = Math.Pow(10.0, Math.Floor(Math.Log10(raw)));
        double mult = raw / decade;

        double chosen;
        // Each threshold sits at the geometric mean of two neighbouring choices, so the step is
        // the nearest 1-2-5 value on a log scale. For example, a mult of 1.567 picks 2.
        if (mult >= 7.071) chosen = 10.0;       // sqrt(50)
        else if (mult >= 3.162) chosen = 5.0;   // sqrt(10)
        else if (mult >= 1.414) chosen = 2.0;   // sqrt(2)
        else chosen = 1.0;

        return chosen * decade;
    }
}
