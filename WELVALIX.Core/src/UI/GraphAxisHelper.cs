/*
 * Turns raw data extents into gridline-friendly axis ranges and picks SI prefixes for display.
 * AutoScale passes each side of the data through NiceAxisLimit, which rounds up to a nice step
 * times the division count so gridlines land on round values. AutoSIPrefix and MultiplierForPrefix
 * give multipliers that turn raw base-unit values into prefixed display values. AutoRangeUnit
 * rescales a single value together with its unit string.
 */
namespace WELVALIX.Core.UI;

using System;

/// <summary>
/// Shared axis calculations used by interactive plot controls.
/// </summary>
public static class GraphAxisHelper
{
    /// <summary>
    /// Compute the nice axis limit for a single axis.
    /// <para>
    /// The step (value / divisions) is rounded up to the nearest nice number
    /// (1, 1.5, 2, 2.5, 3, 4, 5, 7, 8, 10 × order) and multiplied by the division count.
    /// </para>
    /// </summary>
    /// <param name="dataMax">Data bound - the value we need to display.</param>
    /// <param name="divisions">Division count. Divisions ≤ 0 → return 1 guard.</param>
    public static double NiceAxisLimit(double dataMax, int divisions)
    {
        // A non-positive bound or division count returns a fixed limit of 1 rather than taking the
        // logarithm of zero or a negative.
        if (dataMax <= 0 || divisions <= 0)
            return 1.0;

        // Splits the per-division step into a power of ten and a mantissa in [1, 10). Example:
        // dataMax 379 with 5 divisions gives step 75.8, order 10 and normalised 7.58.
        double roughStep = dataMax / divisions;
        double order = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        double normalised = roughStep / order;

        double niceStep;
        // Picks the smallest nice step not below the mantissa, so the limit is never below
        // dataMax. In the example, 7.58 becomes 8.
        if (normalised <= 1) niceStep = 1;
        else if (normalised <= 1.5) niceStep = 1.5;
        else if (normalised <= 2) niceStep = 2;
        else if (normalised <= 2.5) niceStep = 2.5;
        else if (normalised <= 3) niceStep = 3;
        else if (normalised <= 4) niceStep = 4;
        else if (normalised <= 5) niceStep = 5;
        else if (normalised <= 7) niceStep = 7;
        else if (normalised <= 8) niceStep = 8;
        else niceStep = 10;

        // Continuing the example, 8 × 10 × 5 gives 400.
        return niceStep * order * divisions;
    }

    /// <summary>
    /// Compute axis range from data min/max.
    /// <para>
    /// Returns (axisMin, axisMax) where the plot spans exactly those values.
    /// Preserves trace shape - NEVER clamps negative data to 0.
    /// </para>
    /// </summary>
    /// <param name="dataMin">Data minimum (e.g., min IB in µA)</param>
    /// <param name="dataMax">Data maximum (e.g., max IB in µA)</param>
    /// <param name="divisions">Major gridline count (default 5)</param>
    /// <param name="includeZero">If true, extend axis to include zero</param>
    public static (double axisMin, double axisMax) AutoScale(
        double dataMin, double dataMax, int divisions = 5, bool includeZero = true)
    {
        // Works in stages: drop a negligible opposite-sign side, optionally pull zero into range,
        // then round each non-zero side outward on its own. As a result, the negative and positive
        // sides can end up with different step sizes.
        double effectiveMin = dataMin;
        double effectiveMax = dataMax;

        // Auto-detect intended zero: if one side of the data is less than 5% of the
        // other side's magnitude, treat that side as negligible.
        // This handles VCE/IC where VCE_range shows -0.3V but IC shows [0, 379mA].
        if (effectiveMin < 0 && effectiveMax > 0)
        {
            // Only mixed-sign data reach this point, so at most one side is dropped. Example: min
            // -0.3 and max 379; 0.3 is below 5% of 379 (18.95), so the else branch zeroes the
            // minimum and the result is (0, 400) with 5 divisions.
            if (effectiveMax < Math.Abs(effectiveMin) * 0.05)
            {
                effectiveMax = 0;  // positive side is negligible, start axis at 0
            }
            else if (Math.Abs(effectiveMin) < effectiveMax * 0.05)
            {
                effectiveMin = 0;  // negative side is negligible, start axis at 0
            }
        }

        if (includeZero)
        {
            if (effectiveMin > 0)
                effectiveMin = 0;
            if (effectiveMax < 0)
                effectiveMax = 0;
        }

        if (effectiveMin < 0)
        {
            double absMin = Math.Abs(effectiveMin);
            // The negative side is rounded on its magnitude and then negated. Example: -37 with 5
            // divisions gives step 7.4, nice step 8, so the limit is -40.
            effectiveMin = -NiceAxisLimit(absMin, divisions);
        }
        if (effectiveMax > 0)
        {
            effectiveMax = NiceAxisLimit(effectiveMax, divisions);
        }

        // Degenerate guard: if data is exactly zero, give a minimum positive range so
        // the axis still renders the origin gridline. Without this, axis collapses to [0,0].
        if (effectiveMin == 0 && effectiveMax == 0)
            effectiveMax = 1;

        // Single-sided data: anchor the axis at zero when includeZero is set.
        if (includeZero && effectiveMin < 0 && effectiveMax <= 0)
            return (effectiveMin, 0);
        else if (includeZero && effectiveMax > 0 && effectiveMin >= 0)
            return (0, effectiveMax);

        // Reached when data span zero on both sides or zero is not included. Example: [-37, 379] gives (-40, 400).
        return (effectiveMin, effectiveMax);
    }

    /// <summary>
    /// Auto-detect an SI prefix based on the magnitude of the maxValue.
    /// Returns the prefix and a multiplier to convert the stored raw value
    /// to a value displayed after multiplication in the prefix's natural scale.
    /// <code>rawValue * Multiplier == displayValue in prefix units</code>
    /// </summary>
    public static (string prefix, double multiplier) AutoSIPrefix(double maxValue)
    {
        // The choice uses magnitude, so sign does not matter, and values below 1e-15, including
        // zero, get no prefix. Example: 0.00042 gives ("µ", 1e6), which displays as 420.
        var abs = Math.Abs(maxValue);
        if (abs < 1e-15) return ("", 1.0);

        if (abs >= 1e6)   return ("M", 1e-6);  // viz in MΩ, raw in Ω
        if (abs >= 1e3)   return ("k", 1e-3);  // viz in kΩ, raw in Ω
        if (abs >= 1)     return ("",  1.0);   // viz in V, raw in V
        if (abs >= 1e-3)  return ("m", 1e3);   // viz in mA, raw in A
        if (abs >= 1e-6)  return ("µ", 1e6);   // viz in µA, raw in A
        if (abs >= 1e-9)  return ("n", 1e9);   // viz in nA, raw in A
        return           ("p", 1e12);          // viz in pA, raw in A
    }

    /// <summary>
    /// Multiplier for an SI prefix string.
    /// </summary>
    public static double MultiplierForPrefix(string prefix)
    {
        // Multiply a raw value by the result to get the displayed value. "u" is accepted as an
        // ASCII spelling of micro, and an unrecognised prefix falls back to 1, so the value shows
        // unscaled.
        return prefix switch
        {
            "p" => 1e12,
            "n" => 1e9,
            "µ" or "u" => 1e6,
            "m" => 1e3,
            "" => 1.0,
            "k" => 1e-3,
            "M" => 1e-6,
            "G" => 1e-9,
            _ => 1.0
        };
    }

    /// <summary>
    /// Scale a value and unit symbol to natural SI prefix scale such that the scaled value
    /// falls in [1, 1000) when possible. Changes the numeric value AND the unit prefix together.
    /// </summary>
    public static (double value, string unit) AutoRangeUnit(double v, string unit)
    {
        // Near-zero values return exactly 0 with the unit unchanged, so no prefix is forced onto
        // zero.
        if (Math.Abs(v) < 1e-15) return (0, unit);
        string baseUnit = unit;
        double multiplier = 1.0;
        // First converts to the base unit by reading any prefix already on the unit. A bare "m", a
        // bare "M" and the string "ms" are kept as base units rather than read as prefixed ones.
        if (unit.StartsWith("µ") || unit.StartsWith("u")) { multiplier = 1e-6; baseUnit = unit[1..]; }
        else if (unit.StartsWith("m") && unit.Length > 1 && unit != "ms") { multiplier = 1e-3; baseUnit = unit[1..]; }
        else if (unit.StartsWith("k")) { multiplier = 1e3; baseUnit = unit[1..]; }
        else if (unit.StartsWith("M") && unit.Length > 1) { multiplier = 1e6; baseUnit = unit[1..]; }
        else { multiplier = 1.0; baseUnit = unit; }

        // Example: 0.0042 with "mA" becomes 4.2e-6 in the base unit, which falls in the micro band
        // and returns (4.2, "µA").
        var scaled = v * multiplier;
        var a = Math.Abs(scaled);
        if (a >= 1e6) return (scaled / 1e6, "M" + baseUnit);
        if (a >= 1e3) return (scaled / 1e3, "k" + baseUnit);
        if (a >= 1) return (scaled, baseUnit);
        if (a >= 1e-3) return (scaled * 1e3, "m" + baseUnit);
        if (a >= 1e-6) return (scaled * 1e6, "µ" + baseUnit);
        if (a >= 1e-9) return (scaled * 1e9, "n" + baseUnit);
        if (a >= 1e-12) return (scaled * 1e12, "p" + baseUnit);
        if (a >= 1e-15) return (scaled * 1e15, "f" + baseUnit);
        // Magnitudes below 1e-15 after conversion keep the base unit and the unscaled value.
        return (scaled, baseUnit);
    }
}
