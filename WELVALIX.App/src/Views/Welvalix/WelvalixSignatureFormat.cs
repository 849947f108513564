/*
 * Turns integer millivolt, ohm and hertz readings into display strings for the stats line. Also
 * pulls integers out of the loosely typed device-state dictionary.
 */
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Web-app-style formatting for the signature-generator stats line (mirrors
/// welvalix-web/src/utils/casterFormat.ts): voltage in volts once ≥ 1 V, resistance in
/// kΩ once ≥ 1 kΩ, frequency in kHz once ≥ 1 kHz. Lets big values read in the
/// largest sensible unit (e.g. 10 mVₚₖ → "10 mVₚₖ", 1000 mVₚₖ → "1 Vₚₖ").
/// </summary>
public static class WelvalixSignatureFormat
{
    /// <summary>
    /// Volts use invariant culture with "0.#", so 1234 mV gives "1.2 Vₚₖ" and 1000 gives "1 Vₚₖ",
    /// while 999 stays "999 mVₚₖ".
    /// </summary>
    public static string Voltage(int mV) =>
        mV >= 1000
            ? (mV / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Vₚₖ"
            : $"{mV} mVₚₖ";

    /// <summary>
    /// Integer division truncates: 1500 Ω shows "1 kΩ" and 2999 shows "2 kΩ".
    /// </summary>
    public static string Resistance(int ohms) =>
        ohms >= 1000 ? $"{ohms / 1000} kΩ" : $"{ohms} Ω";

    /// <summary>
    /// Same truncation as resistance: 1999 Hz reads "1 kHz".
    /// </summary>
    public static string Frequency(int hz) =>
        hz >= 1000 ? $"{hz / 1000} kHz" : $"{hz} Hz";

    /// <summary>
    /// Read an integer field out of the ASPS-III device-state payload (e.g.
    /// "probe_freq_hz", "limit_active"). Numbers may arrive as
    /// other numeric types after JSON deserialisation; convert defensively.
    /// </summary>
    public static bool TryReadInt(IReadOnlyDictionary<string, object> fields, string key, out int value)
    {
        value = 0;
        // A missing key and a null value both return false with value 0.
        if (!fields.TryGetValue(key, out var raw) || raw is null) return false;

        // Convert.ToInt32 takes boxed long, double or numeric strings, and doubles round to the
        // nearest even integer. An overflowing or unconvertible value throws before the
        // assignment, so the result is false with value still 0.
        try { value = System.Convert.ToInt32(raw); return true; }
        catch { return false; }
    }
}
