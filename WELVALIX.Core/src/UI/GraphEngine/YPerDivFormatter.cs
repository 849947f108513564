/*
 * Builds the Y-axis readout text and leaves prefix choice and number formatting to
 * AxisConfig.FormatAutoUnit. Log mode shows both bounds; any other mode shows one division's size.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Formats the Y-axis readout string: the bound range in Log mode, otherwise
/// the per-division increment, both with auto-selected unit prefixes.
/// </summary>
public static class YPerDivFormatter
{
    public static string Format(
        string mode,
        double min,
        double max,
        int divisions,
        string baseUnit)
    {
        // Log mode: show the two bounds themselves, "min → max".
        if (string.Equals(mode, "Log", StringComparison.OrdinalIgnoreCase))
        {
            return AxisConfig.FormatAutoUnit(min, baseUnit)
                 + " → " + AxisConfig.FormatAutoUnit(max, baseUnit);
        }

        // Per-division = |max - min| / divisions.
        // divisions is clamped to at least 1 to avoid division by zero.
        int d = Math.Max(1, divisions);
        // Example: min -4, max 4 and 8 divisions give a perDiv of 1. With 0 or a negative number
        // of divisions, the whole span is used.
        double perDiv = Math.Abs(max - min) / d;
        return AxisConfig.FormatAutoUnit(perDiv, baseUnit);
    }
}
