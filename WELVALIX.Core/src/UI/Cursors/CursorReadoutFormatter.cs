/*
 * Renders a raw reading as a mantissa plus a prefixed unit for the cursor readout. Format takes
 * one of three routes in order. Logarithmic axes go to the axis formatter, and automatic current
 * goes to engineering notation. Everything else is scaled by the chosen SI prefix and trimmed by
 * FormatMantissa. FormatSlope reuses the same mantissa rule but builds a y-unit over x-unit label.
 */
using System.Globalization;
using WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.Core.UI.Cursors;

/// <summary>
/// Pure number-format helper for cursor readout values.
/// Logarithmic axes delegate to
/// <see cref="WELVALIX.Core.UI.GraphEngine.AxisConfig.FormatAutoUnit(double, string)"/>;
/// linear axes honour a locked SI prefix when the host channel has one.
///
/// Mantissa rule:
///   |v| &lt; 1e-15           → "0"
///   |v| ≥ 1 and near-whole → F0
///   |v| ≥ 1000  → F1
///   |v| ≥ 100   → F2
///   |v| ≥ 10    → F3
///   |v| ≥ 1     → F3
///   |v| &lt; 1     → F4
///
/// Prefix rule:
///   UnitMode.Locked → use the locked prefix verbatim (e.g. "1.5000 µA")
///   otherwise       → automatic SI prefix
///
/// Exception: Current axis (BaseUnit "A") with UnitMode.Auto uses
/// <see cref="EngineeringNotation.FormatCurrent(double, int)"/>.
/// </summary>
public static class CursorReadoutFormatter
{
    /// <summary>
    /// Formats a raw value (e.g. volts, amperes) for display in a cursor readout row.
    /// </summary>
    /// <param name="rawValue">Unscaled value (e.g. 0.0000015 for V).</param>
    /// <param name="axisType">Linear / Logarithmic / Integer.</param>
    /// <param name="baseUnit">"V", "A", or empty.</param>
    /// <param name="unitMode">Locked → use lockedPrefix; otherwise the SI prefix is chosen automatically.</param>
    /// <param name="lockedPrefix">"µ", "m", "k", etc. Used when unitMode is Locked.</param>
    public static string Format(
        double rawValue,
        AxisType axisType,
        string baseUnit,
        UnitMode unitMode,
        string lockedPrefix)
    {
        // Logarithmic axes delegate to the axis auto-unit formatter.
        if (axisType == AxisType.Logarithmic)
        {
            // Checked first, so a logarithmic axis ignores unit mode and the locked prefix, even
            // for current.
            return WELVALIX.Core.UI.GraphEngine.AxisConfig.FormatAutoUnit(rawValue, baseUnit);
        }

        // Current with Auto → use EngineeringNotation.
        if (unitMode == UnitMode.Auto && baseUnit == "A")
        {
            // A locked current axis skips this and takes the general prefix path below.
            return EngineeringNotation.FormatCurrent(rawValue, 4);
        }

        // Determine the SI prefix to use.
        string usePrefix = (unitMode == UnitMode.Locked)
            ? lockedPrefix
            : GraphAxisHelper.AutoSIPrefix(rawValue).Item1;

        double multiplier = GraphAxisHelper.MultiplierForPrefix(usePrefix);
        // The mantissa rules apply to this scaled number, not to the raw value.
        double scaled = rawValue * multiplier;

        string unitLabel = string.IsNullOrEmpty(baseUnit)
            ? ""
            : usePrefix + baseUnit;

        // Mantissa formatting with reduced precision.
        string mantissa = FormatMantissa(scaled);

        return string.IsNullOrEmpty(unitLabel)
            ? mantissa
            : mantissa + " " + unitLabel;
    }

    private static string FormatMantissa(double v)
    {
        // Invariant culture keeps the decimal separator a dot whatever the user's locale.
        var c = CultureInfo.InvariantCulture;
        double abs = Math.Abs(v);

        if (abs < 1e-15) return "0";
        // Near-whole values drop decimals before the magnitude rules: 2.0000000001 prints "2",
        // while 1234.56 falls to F1 as "1234.6" and 0.5 prints "0.5000".
        if (abs >= 1.0 && Math.Abs(v - Math.Round(v)) < 1e-9)
            return v.ToString("F0", c);
        if (abs >= 1000.0) return v.ToString("F1", c);
        if (abs >=  100.0) return v.ToString("F2", c);
        if (abs >=   10.0) return v.ToString("F3", c);
        if (abs >=    1.0) return v.ToString("F3", c);
        return v.ToString("F4", c);
    }

    /// <summary>
    /// Format a slope value (Δy / Δx). Uses the y-axis unit as the numerator and
    /// the x-axis unit as the denominator — e.g. V / s for ramps. The y unit is
    /// auto-ranged when |ratio| ≥ 10000 or 0 &lt; |ratio| &lt; 0.001.
    /// </summary>
    /// <param name="ratio">Δy / Δx — the raw integer-axis or trace-derived slope.</param>
    /// <param name="yUnit">Y-axis base unit (e.g. "V").</param>
    /// <param name="xUnit">X-axis base unit (e.g. "s").</param>
    public static string FormatSlope(double ratio, string yUnit, string xUnit)
    {
        // Without a y unit the x unit is dropped too, and the ratio is formatted as a plain linear
        // number.
        if (string.IsNullOrEmpty(yUnit))
            return Format(ratio, AxisType.Linear, "", UnitMode.Auto, "");

        double absRatio = Math.Abs(ratio);

        double scaledRatio = ratio;
        string unit = yUnit;

        // Only extreme ratios are auto-ranged. With units V and s, 5 prints "5 V/s" and 12.5
        // prints "12.500 V/s". A ratio of 0.0005 goes through AutoRangeUnit. Exactly zero is
        // excluded here and prints "0 V/s".
        if (absRatio >= 10000 || (absRatio > 0 && absRatio < 0.001))
        {
            var (scaledVal, autoUnit) = GraphAxisHelper.AutoRangeUnit(ratio, yUnit);
            scaledRatio = scaledVal;
            unit = autoUnit;
        }

        string mantissa = FormatMantissa(scaledRatio);
        string xSuffix = string.IsNullOrEmpty(xUnit) ? "" : "/" + xUnit;

        return mantissa + " " + unit + xSuffix;
    }
}
