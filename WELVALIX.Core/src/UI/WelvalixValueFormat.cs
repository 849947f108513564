/*
 * Converts amps and volts into short strings with an SI prefix chosen by magnitude, and reverses
 * that for editing by stripping the unit letters back to the bare number. The formatters work on
 * the absolute value and prepend a sign supplied by the caller, and StripUnits removes every
 * suffix they emit.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Value-formatting helpers per instrument_view_tile_overview_standard v0.9.9 §3.7.7:
/// - Current prefixes: nA / uA / mA / A
/// - Voltage prefixes: uV / mV / V
/// - Up to 6 significant decimal places (e.g. "1.234568 uA")
///
/// The graph-mode readouts (RelayUI top-right live readout +
/// bottom-right marker strip) previously used display-module helpers
/// (FormatCurrentDisplay / FormatSigned) that ran a Log-Display-decade
/// bucket algorithm, emitting strings like "0.000 nA" or "1.000 µA" — wrong
/// against the standard, and inconsistent with respect to each other (live
/// emitted "0.000", marker emitted "0"). This is the single
/// canonical formatter that BOTH readouts route through.
/// </summary>
public static class WelvalixValueFormat
{
    /// <summary>
    /// Format a current value (Amperes) per §3.7.7: smallest <c>nA</c> /
    /// <c>uA</c> / <c>mA</c> / <c>A</c> prefix where the magnitude is at
    /// least one unit, otherwise drop to the smaller prefix; 6 sig digits.
    /// Zero returns "0 nA" (not "0.000 nA" — spec wants the bare zero).
    /// </summary>
    public static string Current(double amps, string sign = "")
    {
        // The sign of amps is discarded here; only the sign argument decides whether the text
        // carries a minus.
        double abs = Math.Abs(amps);
        // Magnitudes under 1e-12 A print as a bare "0 nA", with no sign prepended.
        if (abs < 1e-12) return "0 nA";
        if (abs >= 1.0)      return $"{sign}{Math.Round(abs,           6):G6} A";
        // Example: 0.0025 A reaches this branch, and 0.0025 × 1e3 = 2.5 prints as "2.5 mA".
        if (abs >= 1e-3)     return $"{sign}{Math.Round(abs * 1e3,     6):G6} mA";
        // Example: 1.2345678e-6 A scales to 1.2345678 and rounds to 1.234568, then G6 keeps six
        // significant digits, giving "1.23457 uA".
        if (abs >= 1e-6)     return $"{sign}{Math.Round(abs * 1e6,     6):G6} uA";
        // Everything from 1e-12 up to just below 1e-6 lands here, so 5e-10 A prints "0.5 nA".
        return                       $"{sign}{Math.Round(abs * 1e9,     6):G6} nA";
    }

    /// <summary>Format a voltage value (Volts) per §3.7.7: uV / mV / V, 6 sig digits.</summary>
    public static string Voltage(double volts, string sign = "")
    {
        double abs = Math.Abs(volts);
        // Below one microvolt the result is always "0 mV", again without the sign.
        if (abs < 1e-6)      return "0 mV";
        if (abs >= 1.0)      return $"{sign}{Math.Round(abs,           6):G6} V";
        if (abs >= 1e-3)     return $"{sign}{Math.Round(abs * 1e3,     6):G6} mV";
        // Values from 1e-6 up to just below 1e-3 V land here; 4.2e-5 V prints "42 uV".
        return                       $"{sign}{Math.Round(abs * 1e6,     6):G6} uV";
    }

    /// <summary>
    /// Inverse of <see cref="Current(double, string)"/> for the
    /// click-to-edit flow: strips a trailing <c>A</c> / <c>V</c> /
    /// <c>W</c> plus any SI prefix (<c>nA</c> / <c>uA</c> / <c>mA</c>;
    /// <c>uV</c> / <c>mV</c>; <c>mW</c>) so the operator can edit the
    /// numeric portion of an authoritative hardware readback (or an
    /// optimistically-sticky value on print-jammers like
    /// <c>WM81042B</c>) in place. Prefixes written with Greek mu (U+03BC)
    /// or the micro sign (U+00B5) are stripped as well.
    ///
    /// Inverse-coverage rule: every prefix the forward formatter emits
    /// is handled here. The matching test
    /// <c>WelvalixValueFormat_StripUnits_RoundTripsEveryPrefixEmittedByForwardFormatter</c>
    /// catches a future prefix addition that forgot to update this file.
    /// </summary>
    public static string StripUnits(string? text)
    {
        // Null or empty input yields an empty string rather than null.
        if (string.IsNullOrEmpty(text)) return "";
        var s = text.Trim();
        // Longest match first so "nA" doesn't get its trailing "A" eaten
        // before the prefix strip can fire.
        foreach (var prefix in new[] { "uA", "uV", "µA", "µV", "μA", "μV",
                                       "nA", "mA", "mV", "mW" })
            s = s.Replace(prefix, "", StringComparison.Ordinal);
        // Runs after the prefix pass so that "1.5 nA" loses "nA" whole; in the other order the
        // lone "A" would go first and leave "1.5 n". Replace removes matches anywhere in the text,
        // not only at the end.
        foreach (var unit in new[] { "A", "V", "W" })
            s = s.Replace(unit, "", StringComparison.Ordinal);
        // Trims the gap left between number and unit, so "1.5 mA" becomes "1.5".
        return s.Trim();
    }
}
