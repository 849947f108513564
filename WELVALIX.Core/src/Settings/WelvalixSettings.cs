/*
 * Holds the analyser's tuning thresholds, capture and recapture behaviour, PCB view options and
 * per-mode layout, all saved under their JSON keys. The layout is nested: mode name, then grid
 * name, then column and row lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class WelvalixSettings
{
    [JsonPropertyName("sigGenColumns")]
    public bool SigGenColumns { get; set; }
    [JsonPropertyName("componentColumns")]
    public bool ComponentColumns { get; set; }
    /// <summary>
    /// This is stored as whole hours in an int, so only integral offsets round-trip.
    /// </summary>
    [JsonPropertyName("timezoneOffsetHours")]
    public int TimezoneOffsetHours { get; set; }
    [JsonPropertyName("suppressOffsetMismatchPrompt")]
    public bool SuppressOffsetMismatchPrompt { get; set; }
    [JsonPropertyName("pcbTransparency")]
    public int PcbTransparency { get; set; }
    [JsonPropertyName("pcbRotation")]
    public int PcbRotation { get; set; }
    [JsonPropertyName("windowMaximised")]
    public bool WindowMaximised { get; set; }
    [JsonPropertyName("openCircuitPercent")]
    public double OpenCircuitPercent { get; set; } = 0.5;
    [JsonPropertyName("stablePercent")]
    public double StablePercent { get; set; } = 0.75;
    [JsonPropertyName("goldenMatchPercent")]
    public double GoldenMatchPercent { get; set; } = 1.5;
    [JsonPropertyName("settleCycles")]
    public int SettleCycles { get; set; } = 10;
    [JsonPropertyName("captureHoldCycles")]
    public int CaptureHoldCycles { get; set; } = 8;
    [JsonPropertyName("captureStablePercent")]
    public double CaptureStablePercent { get; set; } = 0.3;
    [JsonPropertyName("autoFreqGainPercent")]
    public double AutoFreqGainPercent { get; set; } = 15.0;
    [JsonPropertyName("huntFrequencyOnCapture")]
    public bool HuntFrequencyOnCapture { get; set; } = true;
    [JsonPropertyName("continuousCapture")]
    public bool ContinuousCapture { get; set; } = true;
    [JsonPropertyName("skipShortsOhms")]
    public double SkipShortsOhms { get; set; } = 1.0;
    /// <summary>
    /// By default the match value, 99.8, sits above the floor value, 98.5. Nothing in this class
    /// keeps one above the other.
    /// </summary>
    [JsonPropertyName("recaptureMatchPercent")]
    public double RecaptureMatchPercent { get; set; } = 99.8;
    [JsonPropertyName("recaptureFloorPercent")]
    public double RecaptureFloorPercent { get; set; } = 98.5;
    [JsonPropertyName("recaptureCycles")]
    public int RecaptureCycles { get; set; } = 8;
    [JsonPropertyName("sequenceSortStripPercent")]
    public double SequenceSortStripPercent { get; set; } = 10.0;
    /// <summary>
    /// This is keyed by mode name. It starts empty, so a mode with no saved layout simply has no
    /// entry.
    /// </summary>
    [JsonPropertyName("layoutByMode")]
    public Dictionary<string, WelvalixModeLayoutGeometry> LayoutByMode { get; set; } = [];
    /// <summary>
    /// This and the other string options, such as rotation and mini scope mode, are free text. Any
    /// value round-trips, and the class checks none of them.
    /// </summary>
    [JsonPropertyName("pcbLabelSize")]
    public string PcbLabelSize { get; set; } = "Medium";
    [JsonPropertyName("pcbLabelRotation")]
    public string PcbLabelRotation { get; set; } = "CounterClockwise";
    [JsonPropertyName("soundsEnabled")]
    public bool SoundsEnabled { get; set; } = true;
    [JsonPropertyName("compactActionStrip")]
    public bool CompactActionStrip { get; set; } = true;
    [JsonPropertyName("nextUntestedOnly")]
    public bool NextUntestedOnly { get; set; } = true;
    [JsonPropertyName("saveCompareSnapshots")]
    public bool SaveCompareSnapshots { get; set; } = true;
    [JsonPropertyName("showRecentCompares")]
    public bool ShowRecentCompares { get; set; } = true;
    [JsonPropertyName("miniScopeMode")]
    public string MiniScopeMode { get; set; } = "Dynamic";
    [JsonPropertyName("maxMiniScopes")]
    public int MaxMiniScopes { get; set; } = 16;
}

// Per-mode geometry record. SigGenColumns is nullable so "not yet captured"
// round-trips cleanly.
public sealed class WelvalixModeLayoutGeometry
{
    [JsonPropertyName("sigGenColumns")]
    public bool? SigGenColumns { get; set; }
    /// <summary>
    /// The dictionary is keyed by grid name. It defaults to empty, so only an explicit JSON null
    /// would leave it null.
    /// </summary>
    [JsonPropertyName("grids")]
    public Dictionary<string, WelvalixGridGeometry> Grids { get; set; } = [];
}

/// <summary>
/// Column and row entries are kept as string lists in saved order, and each list defaults to empty.
/// </summary>
public sealed class WelvalixGridGeometry
{
    [JsonPropertyName("cols")]
    public List<string> Cols { get; set; } = [];
    [JsonPropertyName("rows")]
    public List<string> Rows { get; set; } = [];
}
