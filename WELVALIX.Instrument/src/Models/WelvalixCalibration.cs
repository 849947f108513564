/*
 * Holds one board's calibration: DAC codes, ADC and DC-bias anchor counts at fixed voltages,
 * provenance strings and a table of true shunt resistances. It loads from a key=value text blob or
 * from a JSON file and saves to JSON. After every load it derives the ADC and DC-bias gains and
 * offsets from the anchors, so those derived values are never written out. Clone and AreEqual
 * support editing a copy and checking whether it differs from the original.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using WELVALIX.Instrument.Cal;

namespace WELVALIX.Instrument.Models;

/// <summary>
/// DAC / ADC calibration block for one WELVALIX board.
/// Stored as JSON at <c>&lt;settings parent&gt;/settings/Cal_&lt;variant&gt;.JSON</c>.
/// </summary>
public sealed class WelvalixCalibration
{
    public int DacAt10V { get; set; }
    public int DacAt1V { get; set; }
    public int DacAt0V { get; set; }
    public int DacAtNeg1V { get; set; }
    public int DacAtNeg10V { get; set; }

    /// <summary>
    /// Raw ADC counts read at +10 V, 0 V and -10 V; only the ±10 V pair feeds the gain and offset.
    /// </summary>
    public int Adc0At10V { get; set; }
    public int Adc0At0V { get; set; }
    public int Adc0AtNeg10V { get; set; }

    public int Adc1At10V { get; set; }
    public int Adc1At0V { get; set; }
    public int Adc1AtNeg10V { get; set; }

    /// <summary>
    /// DC-bias counts at ±10 V, turned into DcBiasGain and DcBiasOffset.
    /// </summary>
    public int DcBiasAt10V { get; set; }
    public int DcBiasAtNeg10V { get; set; }

    /// <summary>Calibration date, provenance only.</summary>
    public string CalibrationDate { get; set; } = "";

    /// <summary>Hardware serial, provenance only.</summary>
    public string Serial { get; set; } = "";

    /// <summary>External calibration certificate ID, provenance only.</summary>
    public string CalCertId { get; set; } = "";

    /// <summary>Computed from the ±10 V ADC anchor counts by <see cref="CalculateCoefficients"/>.</summary>
    public double Adc0Gain { get; set; } = 1.0;
    public double Adc1Gain { get; set; } = 1.0;
    public double Adc0Offset { get; set; } // set by CalculateCoefficients
    public double Adc1Offset { get; set; }

    /// <summary>
    /// The defaults 1.0 and 0 remain when the two DC-bias anchors are equal.
    /// </summary>
    public double DcBiasGain { get; set; } = 1.0;
    public double DcBiasOffset { get; set; }

    /// <summary>Derives the ADC and DC-bias gains and offsets from the anchor counts.</summary>
    public void CalculateCoefficients()
    {
        (Adc0Gain, Adc0Offset) = AdcCoefficients(Adc0At10V, Adc0AtNeg10V);
        (Adc1Gain, Adc1Offset) = AdcCoefficients(Adc1At10V, Adc1AtNeg10V);

        // Equal anchors, including both 0, leave the previous gain and offset in place. Example:
        // 3000 and 1000 give gain 100 and offset 2000; 3100 and 1000 give 105, which ValidateGain
        // turns back into 1.0 while the offset 2050 stays.
        if (DcBiasAt10V != DcBiasAtNeg10V)
        {
            // Average slope over ±10 V; offset is the midpoint between the two anchors.
            DcBiasGain = (DcBiasAt10V - DcBiasAtNeg10V) / 20.0;
            DcBiasOffset = (DcBiasAt10V + DcBiasAtNeg10V) / 2.0;
        }

        DcBiasGain = ValidateGain(DcBiasGain);
    }

    /// <summary>
    /// Volts = gain × (count + offset). Example: 3000 at +10 V and 1000 at -10 V give gain 0.01 and
    /// offset -2000, so 1000 maps to -10 V and 3000 to +10 V. Equal anchors, or a -10 V count above
    /// the +10 V count, give the neutral pair (1, 0).
    /// </summary>
    private static (double Gain, double Offset) AdcCoefficients(int at10V, int atNeg10V)
    {
        if (at10V == atNeg10V)
        {
            return (1.0, 0d);
        }
        var gain = 20.0 / (at10V - atNeg10V);
        var validated = ValidateGain(gain);
        // Comparing with the unvalidated gain detects a fallback, so a rejected gain never gets an
        // offset computed from it.
        return validated == gain
            ? (validated, -10.0 / validated - atNeg10V)
            : (1.0, 0d);
    }

    /// <summary>
    /// Keeps gains above 0 and up to 100; any other gain becomes 1.0.
    /// </summary>
    private static double ValidateGain(double gain) => !(gain <= 0) && !(gain > 100) ? gain : 1.0;

    /// <summary>
    /// Resistance calibration keys persisted to Cal JSON.
    /// </summary>
    public static readonly (int Ohms, string Key)[] ResistanceCalKeys =
    {
        (50, "50ohm"),
        (100, "100ohm"),
        (200, "200ohm"),
        (500, "500ohm"),
        (1000, "1Kohm"),
        (2000, "2Kohm"),
        (5000, "5Kohm"),
        (10000, "10Kohm"),
    };

    /// <summary>
    /// True shunt resistances by nominal ohms. Calibration text may override via
    /// <see cref="ResistanceCalKeys"/>.
    /// </summary>
    public Dictionary<int, double> TrueResistances { get; set; } = new()
    {
        { 50, 50d },
        { 100, 100d },
        { 200, 200d },
        { 500, 500d },
        { 1000, 1000d },
        { 2000, 2000d },
        { 5000, 5000d },
        { 10000, 10000d },
    };

    /// <summary>Deep-clone — used to revert the in-memory cal on user cancel.</summary>
    public WelvalixCalibration Clone()
    {
        // MemberwiseClone copies every property, then the resistance table gets its own dictionary
        // so edits to the copy leave the original untouched.
        var copy = (WelvalixCalibration)MemberwiseClone();
        copy.TrueResistances = new Dictionary<int, double>(TrueResistances);
        return copy;
    }

    /// <summary>Parse a <c>key=value</c> calibration text blob into an <see cref="WelvalixCalibration"/>.</summary>
    public static WelvalixCalibration LoadFromText(string? calText)
    {
        // Null or empty text returns defaults: zero anchors, unit gains and the nominal resistance
        // table.
        var cal = new WelvalixCalibration();
        if (string.IsNullOrEmpty(calText))
        {
            return cal;
        }

        // Keys match case-insensitively, and a repeated key keeps its last value.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on line feeds and trimming carriage returns reads both LF and CRLF text. A
        // line without '=' is skipped, and only the first '=' splits, so a value can contain more
        // of them.
        foreach (var line in calText.Split('\n'))
        {
            var trimmed = line.Trim('\r', ' ', '\t');
            var eq = trimmed.IndexOf('=');
            if (eq >= 0)
            {
                dict[trimmed[..eq].Trim()] = trimmed[(eq + 1)..].Trim();
            }
        }

        // A missing or non-integer value reads as 0.
        int Parse(string key)
            => dict.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : 0;

        // Invariant culture expects a decimal point whatever the machine locale; a failed parse
        // reads as 0.
        double ParseD(string key)
            => dict.TryGetValue(key, out var v)
               && double.TryParse(v, System.Globalization.NumberStyles.Float,
                                  System.Globalization.CultureInfo.InvariantCulture, out var d)
                ? d
                : 0d;

        if (dict.TryGetValue("Calibration date", out var date)) cal.CalibrationDate = date;
        if (dict.TryGetValue("Serial", out var sn)) cal.Serial = sn;
        if (dict.TryGetValue("CalCertId", out var cert)) cal.CalCertId = cert;

        // DAC codes pass through WelvalixTwoPointDacCal.ClampDacCode before they are stored; the ADC
        // and DC-bias counts below are stored as read.
        cal.DacAt10V = WelvalixTwoPointDacCal.ClampDacCode(Parse("DAC@10V"));
        cal.DacAt1V = WelvalixTwoPointDacCal.ClampDacCode(Parse("DAC@1V"));
        cal.DacAt0V = WelvalixTwoPointDacCal.ClampDacCode(Parse("DAC@0V"));
        cal.DacAtNeg1V = WelvalixTwoPointDacCal.ClampDacCode(Parse("DAC@-1V"));
        cal.DacAtNeg10V = WelvalixTwoPointDacCal.ClampDacCode(Parse("DAC@-10V"));

        cal.Adc0At10V = Parse("ADC0@10V");
        cal.Adc0At0V = Parse("ADC0@0V");
        cal.Adc0AtNeg10V = Parse("ADC0@-10V");

        cal.Adc1At10V = Parse("ADC1@10V");
        cal.Adc1At0V = Parse("ADC1@0V");
        cal.Adc1AtNeg10V = Parse("ADC1@-10V");

        cal.DcBiasAt10V = Parse("DCBIAS@10V");
        cal.DcBiasAtNeg10V = Parse("DCBIAS@-10V");

        // Only positive values replace a nominal entry, so a missing or zero key keeps the default
        // resistance.
        foreach (var (ohms, key) in ResistanceCalKeys)
        {
            var r = ParseD(key);
            if (r > 0)
            {
                cal.TrueResistances[ohms] = r;
            }
        }

        // Runs last so the gains and offsets come from the anchors just read.
        cal.CalculateCoefficients();
        return cal;
    }

    /// <summary>Read a calibration text file from disk; returns a defaulted cal when missing.</summary>
    public static WelvalixCalibration LoadFromFile(string path)
        => File.Exists(path) ? LoadFromText(File.ReadAllText(path)) : new WelvalixCalibration();

    /// <summary>Load (not write) the per-variant Cal JSON at <paramref name="path"/>.
    /// Returns null if the file is missing or cannot be parsed.</summary>
    public static WelvalixCalibration? LoadFromJsonFile(string path)
    {
        // A missing file yields null here, whereas LoadFromFile returns a defaulted calibration.
        if (!File.Exists(path))
        {
            return null;
        }

        // Any failure in reading or parsing is caught and returned as null.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;

            // Property names match the ones SaveToJsonFile writes; a missing or non-integer value
            // reads as 0.
            int ReadInt(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

            var cal = new WelvalixCalibration();

            // Provenance fields are taken only when the JSON value is a string.
            if (root.TryGetProperty("CalibrationDate", out var d) && d.ValueKind == JsonValueKind.String)
                cal.CalibrationDate = d.GetString() ?? "";
            if (root.TryGetProperty("Serial", out var s) && s.ValueKind == JsonValueKind.String)
                cal.Serial = s.GetString() ?? "";
            if (root.TryGetProperty("CalCertId", out var c) && c.ValueKind == JsonValueKind.String)
                cal.CalCertId = c.GetString() ?? "";

            cal.DacAt10V = WelvalixTwoPointDacCal.ClampDacCode(ReadInt("DacAt10V"));
            cal.DacAt1V = WelvalixTwoPointDacCal.ClampDacCode(ReadInt("DacAt1V"));
            cal.DacAt0V = WelvalixTwoPointDacCal.ClampDacCode(ReadInt("DacAt0V"));
            cal.DacAtNeg1V = WelvalixTwoPointDacCal.ClampDacCode(ReadInt("DacAtNeg1V"));
            cal.DacAtNeg10V = WelvalixTwoPointDacCal.ClampDacCode(ReadInt("DacAtNeg10V"));

            cal.Adc0At10V = ReadInt("Adc0At10V");
            cal.Adc0At0V = ReadInt("Adc0At0V");
            cal.Adc0AtNeg10V = ReadInt("Adc0AtNeg10V");
            cal.Adc1At10V = ReadInt("Adc1At10V");
            cal.Adc1At0V = ReadInt("Adc1At0V");
            cal.Adc1AtNeg10V = ReadInt("Adc1AtNeg10V");
            cal.DcBiasAt10V = ReadInt("DcBiasAt10V");
            cal.DcBiasAtNeg10V = ReadInt("DcBiasAtNeg10V");

            if (root.TryGetProperty("TrueResistances", out var trElem) &&
                trElem.ValueKind == JsonValueKind.Object)
            {
                // The table is replaced, not merged, so nominal ohms absent from the file drop
                // out. Entries whose name is not an integer or whose value is not a number are
                // skipped.
                cal.TrueResistances = new Dictionary<int, double>();
                foreach (var prop in trElem.EnumerateObject())
                {
                    if (int.TryParse(prop.Name, out var ohms) &&
                        prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDouble(out var v))
                    {
                        cal.TrueResistances[ohms] = v;
                    }
                }
            }

            cal.CalculateCoefficients();
            return cal;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Persist the calibration to <paramref name="path"/> as JSON. Overwrites
    /// whatever's there with the current in-memory state.</summary>
    public void SaveToJsonFile(string path)
    {
        // Creates the parent folder first; a bare file name has no directory part and skips this
        // step.
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // File.Create truncates an existing file. The writer is declared after the stream, so it
        // is disposed first and flushes its buffered JSON before the stream closes.
        using var fs = File.Create(path);
        using var writer = new Utf8JsonWriter(fs, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        // Only stored fields are written; gains and offsets are left out because every load
        // recomputes them.
        writer.WriteString("CalibrationDate", CalibrationDate);
        writer.WriteString("Serial", Serial);
        writer.WriteString("CalCertId", CalCertId);
        writer.WriteNumber("DacAt10V", DacAt10V);
        writer.WriteNumber("DacAt1V", DacAt1V);
        writer.WriteNumber("DacAt0V", DacAt0V);
        writer.WriteNumber("DacAtNeg1V", DacAtNeg1V);
        writer.WriteNumber("DacAtNeg10V", DacAtNeg10V);
        writer.WriteNumber("Adc0At10V", Adc0At10V);
        writer.WriteNumber("Adc0At0V", Adc0At0V);
        writer.WriteNumber("Adc0AtNeg10V", Adc0AtNeg10V);
        writer.WriteNumber("Adc1At10V", Adc1At10V);
        writer.WriteNumber("Adc1At0V", Adc1At0V);
        writer.WriteNumber("Adc1AtNeg10V", Adc1AtNeg10V);
        writer.WriteNumber("DcBiasAt10V", DcBiasAt10V);
        writer.WriteNumber("DcBiasAtNeg10V", DcBiasAtNeg10V);
        writer.WriteStartObject("TrueResistances");
        foreach (var (ohms, r) in TrueResistances)
        {
            // Ohm keys are written as plain integers in invariant culture so LoadFromJsonFile can
            // read them back with int.TryParse.
            writer.WriteNumber(ohms.ToString(System.Globalization.CultureInfo.InvariantCulture), r);
        }
        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    /// <summary>Field-by-field equality.</summary>
    public static bool AreEqual(WelvalixCalibration? a, WelvalixCalibration? b)
    {
        // Two nulls count as equal; exactly one null does not.
        if (a is null || b is null) return a is null && b is null;
        if (a.CalibrationDate != b.CalibrationDate) return false;
        if (a.Serial != b.Serial) return false;
        if (a.CalCertId != b.CalCertId) return false;
        if (a.DacAt10V != b.DacAt10V) return false;
        if (a.DacAt1V != b.DacAt1V) return false;
        if (a.DacAt0V != b.DacAt0V) return false;
        if (a.DacAtNeg1V != b.DacAtNeg1V) return false;
        if (a.DacAtNeg10V != b.DacAtNeg10V) return false;
        if (a.Adc0At10V != b.Adc0At10V) return false;
        if (a.Adc0At0V != b.Adc0At0V) return false;
        if (a.Adc0AtNeg10V != b.Adc0AtNeg10V) return false;
        if (a.Adc1At10V != b.Adc1At10V) return false;
        if (a.Adc1At0V != b.Adc1At0V) return false;
        if (a.Adc1AtNeg10V != b.Adc1AtNeg10V) return false;
        if (a.DcBiasAt10V != b.DcBiasAt10V) return false;
        if (a.DcBiasAtNeg10V != b.DcBiasAtNeg10V) return false;
        // The tables must hold the same keys with exactly equal values. Derived gains and offsets
        // are not compared.
        if (a.TrueResistances.Count != b.TrueResistances.Count) return false;
        foreach (var kvp in a.TrueResistances)
        {
            if (!b.TrueResistances.TryGetValue(kvp.Key, out var bv) || bv != kvp.Value) return false;
        }
        return true;
    }
}
