/*
 * Turns raw SI values into text with an engineering prefix and a fixed number of decimals, always
 * in invariant culture so the decimal mark is a dot. Each auto-ranging formatter walks a
 * descending ladder of (threshold, divisor, prefix) tiers and takes the first tier the absolute
 * value reaches, with a 0.1% tolerance at each boundary. The sign is handled separately and put
 * back afterwards. The fixed-unit current formatters skip the ladder and divide by a divisor
 * chosen by a range index, a prefix string or the caller.
 */
using System.Globalization;

namespace WELVALIX.Core.UI;

/// <summary>
/// Formats numeric values with SI engineering prefixes for scope/display use.
/// </summary>
/// <remarks>
/// Format: {value with a fixed number of decimal places} {prefix}{baseUnit}
/// Examples: "0.0005 mA", "398.2000 kΩ", "200.0000 mV". Zero renders as
/// "0.0000 " + baseUnit (no prefix).
/// </remarks>
public static class EngineeringNotation
{
    /// <summary>
    /// SI prefixes for CURRENT values ONLY, descending scale, no kilo prefix.
    /// </summary>
    private static readonly (double Threshold, double Divisor, string Prefix)[] CurrentPrefixes =
    {
        (1e-3,  1e-3,  "mA"),
        (1e-6,  1e-6,  "µA"),
        (1e-9,  1e-9,  "nA"),
        (1e-12, 1e-12, "pA"),
    };

    /// <summary>
    /// SI prefixes for resistance/ohm display, descending scale, including
    /// a kilo tier.
    /// </summary>
    private static readonly (double Threshold, double Divisor, string Prefix)[] ResistancePrefixes =
    {
        (1e9, 1e9, "GΩ"),
        (1e6, 1e6, "MΩ"),
        (1e3, 1e3, "kΩ"),
        (1,   1,   "Ω"),
    };

    /// <summary>
    /// The full 10^9 - 10^-12 engineering prefix ladder. Walked in order;
    /// the FIRST tier whose threshold |value| reaches picks the prefix.
    /// Values below the last tier read in pico.
    /// </summary>
    private static readonly (double Threshold, double Divisor, string Prefix)[] SiPrefixes =
    {
        (1e9,   1e9,    "G"),
        (1e6,   1e6,    "M"),
        (1000,  1000,   "k"),
        (1,     1,      ""),    // base unit — divisor 1, no prefix
        (1e-3,  1e-3,   "m"),
        (1e-6,  1e-6,   "µ"),
        (1e-9,  1e-9,   "n"),
        (1e-12, 1e-12,  "p"),
    };

    /// <summary>
    /// Per-SPA-range-index → display unit (divisor, unit). Indices outside
    /// this table fall back to the base unit.
    /// </summary>
    private static readonly (double Divisor, string Unit)[] SpaRangeUnits =
    {
        (1.0,     "A"),
        (1e-3,    "mA"),
        (1e-6,    "µA"),
        (1e-6,    "µA"),
        (1e-6,    "µA"),
        (1e-9,    "nA"),
        (1e-9,    "nA"),
        (1e-9,    "nA"),
        (1e-12,   "pA"),
    };

    /// <summary>
    /// Lookup is ordinal and case-sensitive. "uA" is accepted as an ASCII spelling and printed as
    /// "µA".
    /// </summary>
    private static readonly Dictionary<string, (double Divisor, string Unit)> CurrentPrefixMap = new(StringComparer.Ordinal)
    {
        ["mA"] = (1e-3,  "mA"),
        ["µA"] = (1e-6,  "µA"),
        ["uA"] = (1e-6,  "µA"),
        ["nA"] = (1e-9,  "nA"),
        ["pA"] = (1e-12, "pA"),
        ["A" ] = (1.0,   "A"),
    };

    public static string FormatWithUnit(double value, string baseUnit, int decimalPlaces = 4)
    {
        // Zero needs its own case because no tier threshold would match it; for example, 4
        // decimals and "V" give "0.0000 V".
        if (value == 0) return "0." + new string('0', decimalPlaces) + " " + baseUnit;

        double a = Math.Abs(value);
        // Scaling works on the magnitude and the sign goes back on afterwards, so a negative value
        // picks the same tier as its positive counterpart.
        string sign = value < 0 ? "-" : "";

        foreach (var (threshold, divisor, prefix) in SiPrefixes)
        {
            // The 0.999 factor lets values just under a boundary move up a tier. For example,
            // 0.0009995 with "A" reaches the milli tier and prints "0.9995 mA" rather than
            // "999.5000 µA".
            if (a >= threshold * 0.999)  // small epsilon for floating-point boundaries
            {
                double scaled = a / divisor;
                // Example: 398200 with "Ω" reaches the kilo tier, giving 398.2 and printing
                // "398.2000 kΩ". Magnitudes from about 0.999 up to just under 999 land in the
                // unprefixed tier.
                return $"{sign}{scaled.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture)} {prefix}{baseUnit}";
            }
        }
        // Below pico — extend scale.
        double sub = a / 1e-12;
        // Reached only when the magnitude is below 0.999 pico; for example, 5e-15 prints "0.0050
        // p" followed by the unit.
        return sign + sub.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture) + " p" + baseUnit;
    }

    /// <summary>
    /// True if <paramref name="prefix"/> is one of the sub-ampere current
    /// unit prefixes ("mA", "µA", "uA", "nA", "pA").
    /// </summary>
    public static bool IsRangeLockedCurrentPrefix(string prefix) =>
        prefix == "mA" || prefix == "µA" || prefix == "uA" || prefix == "nA" || prefix == "pA";

    /// <summary>
    /// Format a CURRENT value (amps) on the mA..pA ladder; anything below
    /// 1 pA still reads in pA. Zero reads "0.000 pA".
    /// </summary>
    public static string FormatCurrent(double amps, int decimalPlaces = 3)
    {
        // Zero reads in pico because pico is the bottom of this ladder.
        if (amps == 0) return "0." + new string('0', decimalPlaces) + " pA";

        double a = Math.Abs(amps);
        string sign = amps < 0 ? "-" : "";

        // The ladder has no amp tier, so 1 A and above still read in mA; for example, 2.5 prints
        // "2500.000 mA".
        foreach (var (threshold, divisor, prefix) in CurrentPrefixes)
        {
            if (a >= threshold * 0.999)
            {
                double scaled = a / divisor;
                return sign + scaled.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture) + " " + prefix;
            }
        }
        // Absolute floor: anything below 1 pA reads in pA regardless.
        double sub = a / 1e-12;
        // For example, 2e-13 prints "0.200 pA".
        return sign + sub.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture) + " pA";
    }

    /// <summary>
    /// Format CURRENT in exactly one explicitly-requested unit, with NO
    /// prefix promotion and NO unit-selection logic.
    /// </summary>
    public static string FormatCurrentInUnit(double amps, double divisor, string unit, int decimalPlaces = 5)
        => (amps / divisor).ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture) + " " + unit;

    /// <summary>
    /// The engineering unit ({divisor, unit}) for an SPA current-range index;
    /// an unknown index yields the base unit (amps).
    /// </summary>
    public static (double Divisor, string Unit) GetRangeUnit(int rangeIndex)
    {
        // Negative indices such as -1 and indices past the end of the table both yield plain amps.
        if (rangeIndex < 0 || rangeIndex >= SpaRangeUnits.Length)
            return (1.0, "A");   // unknown index → base unit
        // Index 4, for example, yields (1e-6, "µA"); several adjacent indices share the same unit.
        return SpaRangeUnits[rangeIndex];
    }

    /// <summary>
    /// Format a current value in its SPA hardware range's own unit. Callers
    /// pass the value's driving range index, or -1 for "no range known",
    /// which falls back to <see cref="FormatCurrent"/>.
    /// </summary>
    public static string FormatCurrentForRange(double amps, int rangeIndex, int decimalPlaces = 4)
    {
        // The fallback passes this method's decimalPlaces (default 4) on to FormatCurrent, whose
        // own default is 3.
        if (rangeIndex < 0 || rangeIndex >= SpaRangeUnits.Length)
            return FormatCurrent(amps, decimalPlaces);   // fall back to auto-pick
        var (divisor, unit) = SpaRangeUnits[rangeIndex];
        // There is no ladder here: 1.5e-7 A at index 5 prints "150.0000 nA" whatever prefix would
        // otherwise suit the value.
        return FormatCurrentInUnit(amps, divisor, unit, decimalPlaces);
    }

    /// <summary>
    /// Format a current value in an explicitly-named unit prefix ("nA",
    /// "pA", "uA", "mA", "µA", "A", or null) WITHOUT climbing to a larger
    /// prefix. Unknown/null falls back to the base unit (amps).
    /// </summary>
    public static string FormatCurrentWithPrefix(double amps, string? prefix, int decimalPlaces = 4)
    {
        // A prefix that isn't in the map, including a wrong case such as "na", falls back to amps;
        // 2.5e-9 then prints "0.0000 A" at 4 decimals.
        if (prefix != null && CurrentPrefixMap.TryGetValue(prefix, out var unit))
            return FormatCurrentInUnit(amps, unit.Divisor, unit.Unit, decimalPlaces);
        return FormatCurrentInUnit(amps, 1.0, "A", decimalPlaces);
    }

    /// <summary>
    /// Format a CURRENT value in general ("G") notation with the given
    /// precision, followed by " A"; zero reads "0.0000e0 A".
    /// </summary>
    public static string FormatCurrentScientific(double amps, int decimalPlaces = 4)
    {
        // Zero is spelled out by hand because the G format would print just "0".
        if (amps == 0) return "0." + new string('0', decimalPlaces) + "e0 A";
        // G keeps decimalPlaces + 1 significant digits and trims trailing zeros; for example,
        // 1.23456e-9 with 4 gives "1.2346E-09 A".
        return amps.ToString($"G{decimalPlaces + 1}", CultureInfo.InvariantCulture) + " A";
    }

    /// <summary>
    /// Format a RESISTANCE (ohms) value on the GΩ/MΩ/kΩ/Ω ladder; values
    /// below 1 Ω read in Ω.
    /// </summary>
    public static string FormatResistance(double ohms, int decimalPlaces = 2)
    {
        // There is no special case for zero: 0 falls through every tier and prints "0.00 Ω".
        double a = Math.Abs(ohms);
        string sign = ohms < 0 ? "-" : "";
        foreach (var (threshold, divisor, prefix) in ResistancePrefixes)
        {
            // Thanks to the 0.999 tolerance, 999.2 Ω already reaches the kilo tier and prints
            // "1.00 kΩ".
            if (a >= threshold * 0.999)
            {
                double scaled = a / divisor;
                return sign + scaled.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture) + " " + prefix;
            }
        }
        // Only magnitudes below 0.999 Ω get here; for example, 0.5 prints "0.50 Ω".
        return sign + a.ToString($"F{decimalPlaces}", CultureInfo.InvariantCulture) + " Ω";
    }
}
