/*
 * Builds short unit-suffixed strings for current, voltage, resistance and frequency, and joins the
 * last three into one conditions line. Each formatter picks a unit by magnitude and passes the
 * value, with the matching multiplier, to FormatScaled. FormatScaled multiplies and prints up to
 * six decimals with trailing zeros dropped.
 */
using System.Globalization;

namespace WELVALIX.Core.UI.Welvalix;

/// <summary>
/// Compact SI formatting for the scope view's export labels and per-cell readouts —
/// pure, Avalonia-free, unit-testable in isolation.
/// </summary>
public static class WelvalixScopeLabels
{
    /// <summary>
    /// Current in the most natural SI unit for its magnitude: Amps for
    /// |value| &gt;= 1 A, else mA (>= 1 mA), else µA (>= 1 µA), else nA (>= 1 nA),
    /// else pA.
    /// </summary>
    public static string FormatCurrent(double amps)
    {
        // Zero returns early because it would otherwise fall through every threshold to picoamps.
        // Example: -0.0025 A is below 1 A but at least 1 mA, so it prints as "-2.5mA".
        if (amps == 0) return "0A";
        double a = Math.Abs(amps);
        int sign = amps < 0 ? -1 : 1;
        if (a >= 1.0)    return FormatScaled(sign * a, 1.0,  "A");
        if (a >= 1e-3)   return FormatScaled(sign * a, 1e3,  "mA");
        if (a >= 1e-6)   return FormatScaled(sign * a, 1e6,  "µA");
        if (a >= 1e-9)   return FormatScaled(sign * a, 1e9,  "nA");
        return FormatScaled(sign * a, 1e12, "pA");
    }

    /// <summary>
    /// Voltage compactly, V/mV.
    /// </summary>
    public static string FormatVoltage(double volts)
    {
        if (volts == 0) return "0V";
        double a = Math.Abs(volts);
        int sign = volts < 0 ? -1 : 1;
        if (a >= 1.0) return FormatScaled(sign * a, 1.0, "V");
        // Any magnitude below 1 V, however small, stays in millivolts; e.g. 0.0000005 V prints as
        // "0.0005mV".
        return FormatScaled(sign * a, 1e3, "mV");
    }

    /// <summary>
    /// Resistance compactly, Ω/kΩ/MΩ.
    /// </summary>
    public static string FormatResistance(double ohms)
    {
        double a = Math.Abs(ohms);
        // The scale is a multiplier, so 1e-6 divides by a million: 2,200,000 Ω prints as "2.2MΩ".
        // The magnitude picks the unit, but the signed value is what gets printed.
        if (a >= 1e6) return FormatScaled(ohms, 1e-6, "MΩ");
        if (a >= 1e3) return FormatScaled(ohms, 1e-3, "kΩ");
        return FormatScaled(ohms, 1.0, "Ω");
    }

    /// <summary>
    /// Frequency compactly, Hz/kHz.
    /// </summary>
    public static string FormatFrequency(double hz)
    {
        // Example: 1500 Hz prints as "1.5kHz" and 999 Hz as "999Hz".
        if (hz >= 1e3) return FormatScaled(hz, 1e-3, "kHz");
        return FormatScaled(hz, 1.0, "Hz");
    }

    /// <summary>
    /// The shared single-scope / mini-scope export label conditions text:
    /// <c>Vpk={v}, Z={z}, f={f}</c>.
    /// </summary>
    public static string Conditions(double testVoltageV, double resistanceOhms, double frequencyHz) =>
        $"Vpk={FormatVoltage(testVoltageV)}, Z={FormatResistance(resistanceOhms)}, f={FormatFrequency(frequencyHz)}";

    /// <summary>
    /// The "0.######" pattern rounds to at most six decimals and drops trailing zeros, and
    /// invariant culture keeps a dot separator; e.g. 2.50 with "V" gives "2.5V".
    /// </summary>
    private static string FormatScaled(double value, double scale, string unit) =>
        $"{(value * scale).ToString("0.######", CultureInfo.InvariantCulture)}{unit}";
}
