/*
 * When the window is wider than the bounds, the lower bound wins: width 12 in [0, 10] first
 * becomes [-2, 10], then [0, 12], ending past upper.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure clamp logic for the scope X-axis window.
/// Keeps the window inside the given bounds by *shifting* the whole range — width fixed —
/// so the window slides instead of shrinking.
/// </summary>
public static class XWindowClampPolicy
{
    /// <summary>Clamps the [start,end] window into [<paramref name="lower"/>,<paramref name="upper"/>].
    /// Order: upper first, then lower.</summary>
    public static (double Start, double End) Clamp(double start, double end, double lower, double upper)
    {
        var width = end - start;

        // A window [8, 14] in [0, 10] slides to [4, 10].
        if (end > upper) { end = upper; start = end - width; }
        if (start < lower) { start = lower; end = start + width; }

        return (start, end);
    }
}
