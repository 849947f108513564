/*
 * Builds an axis title from a unit symbol and a display scale factor. PrefixFor matches the scale
 * against powers of a thousand within a tolerance, and Format puts the prefix on the unit and
 * places it in parentheses after the name.
 */
using System;

namespace WELVALIX.Core.UI;

/// <summary>
/// Builds axis titles from a parameter's canonical unit and its current display scale, switching
/// from SI-base units to engineering prefixes: a scale of 1000 turns "A" into "mA", 1e6 into "µA",
/// and so on. Scale 1 (and any unrecognised scale) yields the base symbol.
/// </summary>
public static class AxisLabelFormatter
{
    /// <summary>
    /// Forms the axis title, e.g. Format("Collector Current","A",1000) -> "Collector Current (mA)",
    /// Format("Gate Voltage","V",1) -> "Gate Voltage (V)". A unit-less axis yields just the display
    /// name; an empty display name yields just the labelled unit.
    /// </summary>
    public static string Format(string displayName, string unit, double displayScale)
    {
        string prefix = PrefixFor(displayScale);
        // A null name or unit is treated as empty, so the method never throws, and the early
        // returns below cover both cases.
        string u = unit ?? "";
        string d = displayName ?? "";

        if (string.IsNullOrEmpty(u)) return d;
        string symbol = string.IsNullOrEmpty(prefix) ? u : prefix + u;
        return string.IsNullOrEmpty(d) ? symbol : d + " (" + symbol + ")";
    }

    /// <summary>Engineering prefix for a display scale; unknown / identity scales give the base symbol.</summary>
    private static string PrefixFor(double scale)
    {
        if (Approx(scale, 1)) return "";
        if (Approx(scale, 1e3)) return "m";
        if (Approx(scale, 1e6)) return "\u00B5";
        if (Approx(scale, 1e9)) return "n";
        if (Approx(scale, 1e12)) return "p";
        return "";
    }

    /// <summary>
    /// The tolerance is relative (1e-9 of the target) plus a tiny absolute floor, so a computed
    /// scale of 999.9999999 still matches 1e3 and gives "m".
    /// </summary>
    private static bool Approx(double a, double b) =>
        Math.Abs(a - b) < Math.Abs(b) * 1e-9 + 1e-15;
}
