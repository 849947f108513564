/*
 * Holds one run's instrument, collector and base-gate settings plus its step list, and moves them
 * in and out of JSON, UTR files and CSV rows. Keys come from the JsonPropertyName attributes, and
 * FromJson and LoadFromUtr turn any failure into null instead of throwing. FromCsvRow rebuilds a
 * config from a recorded CSV's header row and one data row. The CSV carries only base values, so
 * that method builds an evenly spaced step list. Clone and RunConfigSingleStepBuilder both copy
 * through a JSON round-trip, so JsonIgnore state such as StepDefinitionsUnknown does not survive
 * the copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Models;

/// <summary>
/// Complete run configuration, serialised as indented JSON with camelCase keys.
/// </summary>
public class RunConfig
{
    [JsonPropertyName("instrument")] public string Instrument { get; set; } = "CTL503";
    [JsonPropertyName("timestamp")] public string Timestamp { get; set; } = "";
    /// <summary>
    /// With this negative default, a fresh config reports CollectorPolarityNegative as true.
    /// </summary>
    [JsonPropertyName("collectorMaxVoltage")] public double CollectorMaxVoltage { get; set; } = -30.0;
    [JsonPropertyName("collectorMaxCurrent")] public double CollectorMaxCurrent { get; set; } = -0.1;
    [JsonPropertyName("collectorMaxPower")] public double CollectorMaxPower { get; set; } = 1.0;
    [JsonPropertyName("collectorResistor")] public double CollectorResistor { get; set; } = 270.0;
    [JsonPropertyName("rampTime")] public double RampTime { get; set; } = 10.0;
    [JsonPropertyName("baseGateOutputMode")] public string BaseGateOutputMode { get; set; } = "I";
    [JsonPropertyName("baseGateClampMode")] public string BaseGateClampMode { get; set; } = "ClampOnIdle";
    [JsonPropertyName("stepDefinitions")] public List<StepDefinition> StepDefinitions { get; set; } = new();
    /// <summary>
    /// FromCsvRow uses the same 100 for current mode when the CSV has no graph type, and 300 for
    /// voltage mode.
    /// </summary>
    [JsonPropertyName("defaultGraphType")] public int DefaultGraphType { get; set; } = 100;
    [JsonPropertyName("graphTitle")] public string GraphTitle { get; set; } = "";
    [JsonPropertyName("graphInfo")] public string GraphInfo { get; set; } = "";
    [JsonPropertyName("sampleRate")] public int SampleRate { get; set; } = 50;
    [JsonPropertyName("modelId")] public string ModelID { get; set; } = "CTL503";
    [JsonPropertyName("firmwareId")] public string FirmwareID { get; set; } = "";
    [JsonPropertyName("serialId")] public string SerialID { get; set; } = "";
    [JsonPropertyName("calibrationDate")] public string CalibrationDate { get; set; } = "unknown";
    /// <summary>
    /// FromCsvRow overwrites this with the EPIC_Version column, which becomes "" when that column
    /// is missing.
    /// </summary>
    [JsonPropertyName("epicVersion")] public string EpicVersion { get; set; } = AppVersion.Current;
    [JsonPropertyName("collectorPulseLength")] public double CollectorPulseLength { get; set; }
    /// <summary>
    /// Zero, the default, makes IsContinuous true.
    /// </summary>
    [JsonPropertyName("baseGatePulseLength")] public double BaseGatePulseLength { get; set; }

    /// <summary>
    /// Not serialised, so it is false after FromJson, LoadFromUtr or Clone; when true,
    /// FormatStepValue prints "Step n" instead of a value.
    /// </summary>
    [JsonIgnore]
    public bool StepDefinitionsUnknown { get; set; }

    // ----------------------------------------------------------
    // Derived mode helpers
    // ----------------------------------------------------------

    /// <summary>True when the source instrument operates in current mode ("I").</summary>
    [JsonIgnore] public bool IsCurrentMode => BaseGateOutputMode == "I";

    /// <summary>True when the source instrument operates in voltage mode ("V").</summary>
    [JsonIgnore] public bool IsVoltageMode => BaseGateOutputMode == "V";

    /// <summary>True when collector polarity is negative (max voltage below 0).</summary>
    [JsonIgnore] public bool CollectorPolarityNegative => CollectorMaxVoltage < 0;

    /// <summary>True if this run uses continuous (unpulsed) base-gate source.</summary>
    [JsonIgnore] public bool IsContinuous => BaseGatePulseLength == 0;

    /// <summary>
    /// A config from FromCsvRow has TotalSteps + 1 entries, so this is one more than that CSV
    /// column.
    /// </summary>
    [JsonIgnore] public int Steps => StepDefinitions.Count;

    /// <summary>
    /// Returns the active step value (amps or volts) for the given step index.
    /// Falls back to 0 if the index is out of range.
    /// </summary>
    public double GetStepValue(int step) =>
        step >= 0 && step < StepDefinitions.Count ? StepDefinitions[step].Active : 0.0;

    /// <summary>
    /// Returns the idle step value for the given step index.
    /// </summary>
    public double GetStepIdleValue(int step) =>
        step >= 0 && step < StepDefinitions.Count ? StepDefinitions[step].Idle : 0.0;

    /// <summary>
    /// Format a step value as "1 mA" or "1.5 V" depending on mode.
    /// </summary>
    public string FormatStepValue(int step)
    {
        // Unknown steps skip the unit lookup entirely, so out-of-range indices still print as
        // "Step n" here.
        if (StepDefinitionsUnknown)
            return $"Step {step}";

        // An out-of-range step reads as 0 and so formats as "0".
        var val = GetStepValue(step);
        return IsCurrentMode ? FormatCurrent(val) : FormatVoltage(val);
    }

    /// <summary>Format a raw step value (amps or volts) by current-mode flag.</summary>
    public static string FormatStepLabel(double value, bool isCurrentMode) =>
        isCurrentMode ? FormatCurrent(value) : FormatVoltage(value);

    /// <summary>
    /// Picks the largest unit that keeps the magnitude at or above 1, then rounds to 6 decimals and
    /// formats with G6 in the current culture. For example, -0.0015 has abs 0.0015, which is at
    /// least 0.001, so the result is "-1.5 mA". Magnitudes below 1e-12 print as a bare "0" with no
    /// unit.
    /// </summary>
    private static string FormatCurrent(double amps)
    {
        var abs = Math.Abs(amps);
        if (abs < 1e-12) return "0";
        var sign = amps < 0 ? "-" : "";
        if (abs >= 1.0)    return $"{sign}{Math.Round(abs, 6):G6} A";
        if (abs >= 0.001)  return $"{sign}{Math.Round(abs * 1e3, 6):G6} mA";
        if (abs >= 1e-6)   return $"{sign}{Math.Round(abs * 1e6, 6):G6} uA";
        return $"{sign}{Math.Round(abs * 1e9, 6):G6} nA";
    }

    /// <summary>
    /// Works like FormatCurrent with volts, but the zero cut-off is 1e-6 and the smallest unit is
    /// uV. For example, 0.25 gives "250 mV".
    /// </summary>
    private static string FormatVoltage(double volts)
    {
        var abs = Math.Abs(volts);
        if (abs < 1e-6) return "0";
        var sign = volts < 0 ? "-" : "";
        if (abs >= 1.0)    return $"{sign}{Math.Round(abs, 6):G6} V";
        if (abs >= 0.001)  return $"{sign}{Math.Round(abs * 1e3, 6):G6} mV";
        return $"{sign}{Math.Round(abs * 1e6, 6):G6} uV";
    }

    // ----------------------------------------------------------
    // Serialisation
    // ----------------------------------------------------------

    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions
    {
        WriteIndented = true,
    });

    /// <summary>
    /// Properties missing from the JSON keep their initialisers, and the JSON literal null yields
    /// null just as malformed text does.
    /// </summary>
    public static RunConfig? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<RunConfig>(json); }
        catch { return null; }
    }

    // ----------------------------------------------------------
    // UTR filename
    // ----------------------------------------------------------

    /// <summary>
    /// Generate a UTR filename: UTR_&lt;ms since Unix epoch&gt;.json
    /// </summary>
    public static string GenerateUtrFilename()
    {
        // The name is built from the UTC clock at the moment of the call, so a later save gets a
        // larger number.
        var msSinceEpoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return $"UTR_{msSinceEpoch}.json";
    }

    // ----------------------------------------------------------
    // UTR save / load
    // ----------------------------------------------------------

    /// <summary>
    /// Save as a UTR file under a freshly generated filename in the given folder.
    /// Returns the full path written.
    /// </summary>
    public string SaveToUtr(string utrFolder)
    {
        // Creates the folder on first use; nothing happens if it already exists.
        Directory.CreateDirectory(utrFolder);
        var filename = GenerateUtrFilename();
        var path = Path.Combine(utrFolder, filename);
        // File.WriteAllText replaces any existing file at that path.
        File.WriteAllText(path, ToJson());
        return path;
    }

    /// <summary>
    /// Read errors such as a missing file are caught here, and parse errors are caught inside
    /// FromJson, so callers only ever see null.
    /// </summary>
    public static RunConfig? LoadFromUtr(string utrPath)
    {
        try { return FromJson(File.ReadAllText(utrPath)); }
        catch { return null; }
    }

    // ----------------------------------------------------------
    // CSV metadata reconstruction
    // ----------------------------------------------------------

    /// <summary>
    /// Build a RunConfig from CSV column headers + data row. Missing columns
    /// read as 0 or empty; step values are spread evenly from the idle base
    /// value to the active base value.
    /// </summary>
    public static RunConfig? FromCsvRow(string[] headers, string[] dataRow)
    {
        // Header names are matched exactly and case-sensitively; -1 means the column is absent.
        int Col(string name) => Array.IndexOf(headers, name);
        // Parses with the invariant culture. A missing column, a row too short for the column or
        // unparsable text all give 0.
        double Dbl(string name) { int i = Col(name); return (i >= 0 && i < dataRow.Length && double.TryParse(dataRow[i], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) ? v : 0; }
        // A missing column gives "", not the property's initialiser.
        string Str(string name) { int i = Col(name); return (i >= 0 && i < dataRow.Length) ? dataRow[i].Trim() : ""; }

        var cfg = new RunConfig();
        cfg.CollectorMaxVoltage   = Dbl("CollectorMaxVoltage");
        cfg.CollectorMaxCurrent   = Dbl("CollectorMaxCurrent");

        // The 270 default stays unless the CSV gives a positive resistance.
        var cr = Dbl("CollectorResistorOhms");
        if (cr > 0) cfg.CollectorResistor = cr;

        cfg.BaseGateOutputMode    = Str("BaseGateOutputMode");
        // A blank mode falls back to current mode, so IsVoltageMode below is true only for an
        // explicit "V".
        if (string.IsNullOrEmpty(cfg.BaseGateOutputMode)) cfg.BaseGateOutputMode = "I";

        cfg.CollectorPulseLength  = Dbl("CollectorPulseLength");
        cfg.BaseGatePulseLength   = Dbl("BaseGatePulseLength");
        // The cast truncates, and zero, negative or missing rates fall back to 50.
        cfg.SampleRate            = (int)Dbl("SampleRate");
        if (cfg.SampleRate <= 0) cfg.SampleRate = 50;
        // Becomes "" when the column is missing, replacing the "ClampOnIdle" initialiser.
        cfg.BaseGateClampMode     = Str("BaseGateClampMode");
        cfg.DefaultGraphType      = (int)Dbl("GraphTypeID");
        // GraphTypeID wins; GraphType is read only when GraphTypeID is missing or not positive.
        if (cfg.DefaultGraphType <= 0) cfg.DefaultGraphType = (int)Dbl("GraphType");
        if (cfg.DefaultGraphType <= 0) cfg.DefaultGraphType = cfg.IsVoltageMode ? 300 : 100;
        cfg.GraphTitle            = Str("GraphTitle");
        // Missing identity columns become "", replacing initialisers such as "CTL503" and
        // "unknown".
        cfg.ModelID               = Str("ModelID");
        cfg.FirmwareID            = Str("FirmwareID");
        cfg.SerialID              = Str("SerialID");
        cfg.CalibrationDate       = Str("CalibrationDate");
        cfg.EpicVersion           = Str("EPIC_Version");

        var steps = (int)Dbl("TotalSteps");
        // After this, steps is always at least 1, so the division below never uses zero.
        if (steps <= 0) steps = 6;

        var idleCurrent = Dbl("BaseGateOffsetCurrent");
        var activeCurrent = Dbl("BaseGateActiveCurrent");
        var idleVoltage = Dbl("BaseGateOffsetVoltage");
        var activeVoltage = Dbl("BaseGateActiveVoltage");
        // Prefers the column for the active mode and uses the other column only when the preferred
        // one reads 0.
        var idleBase = cfg.IsVoltageMode
            ? (idleVoltage != 0 ? idleVoltage : idleCurrent)
            : (idleCurrent != 0 ? idleCurrent : idleVoltage);
        var activeBase = cfg.IsVoltageMode
            ? (activeVoltage != 0 ? activeVoltage : activeCurrent)
            : (activeCurrent != 0 ? activeCurrent : activeVoltage);
        // The increment divides the active–idle span evenly. For example, idle 0, active 0.005 and
        // 5 steps give 0.001 per step. Equal bases give 0, so every step repeats the idle base.
        var activeStep = steps > 0 && Math.Abs(activeBase - idleBase) > 1e-15
            ? (activeBase - idleBase) / steps
            : 0.0;

        // The loop is inclusive, so it adds steps + 1 entries running from idleBase to activeBase;
        // in the example these are 0, 1, 2, 3, 4 and 5 mA. Idle is always 0 here.
        for (var step = 0; step <= steps; step++)
        {
            cfg.StepDefinitions.Add(new StepDefinition
            {
                Step = step,
                Active = idleBase + (step * activeStep),
                Idle = 0.0,
            });
        }

        return cfg;
    }

    /// <summary>Deep clone via JSON round-trip.</summary>
    public RunConfig Clone()
    {
        // The copy shares nothing with this instance. If the round-trip fails, a default config
        // comes back rather than null.
        var clone = FromJson(ToJson());
        return clone ?? new RunConfig();
    }
}

/// <summary>
/// Build a single-step RunConfig from a template. All other parameters are
/// preserved by cloning the whole template; the Idle value is taken from the
/// template's first step and baseGateValue becomes the active value.
/// </summary>
public static class RunConfigSingleStepBuilder
{
    /// <summary>
    /// Copies the template through JSON, so the template itself is never changed. The Idle value
    /// comes from the template's first step, or 0 when it has no steps, and a one-entry list then
    /// replaces the copied steps.
    /// </summary>
    public static RunConfig WithSingleStep(RunConfig template, double baseGateValue)
    {
        var clone = RunConfig.FromJson(template.ToJson()) ?? new RunConfig();
        var idle = template.StepDefinitions.Count > 0 ? template.StepDefinitions[0].Idle : 0.0;
        clone.StepDefinitions = new System.Collections.Generic.List<StepDefinition>
        {
            new() { Step = 0, Active = baseGateValue, Idle = idle },
        };
        return clone;
    }
}
