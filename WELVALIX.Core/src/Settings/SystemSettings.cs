/*
 * Defines the settings tree kept in one JSON file: a root object with one nested object per area,
 * plus recent-experiment paths, ring and layout dictionaries, and a version number. Load and Save
 * are the only file access. Save writes a temp file beside the target and moves it over the
 * target. Every property's key is fixed by an explicit attribute, so the serialized names stay the
 * same even if C# properties are renamed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

/// <summary>
/// Per-machine system settings persisted as indented camelCase JSON. Every
/// property has a hardcoded default.
/// </summary>
public sealed class SystemSettings
{
    /// <summary>
    /// One shared options instance serves both reading and writing, so the same naming rules apply
    /// in both directions. The camel-case policy applies only to members without an attribute.
    /// Dictionary keys such as ring names are written exactly as given, because the naming policy
    /// does not touch keys.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static SystemSettings Load(string path)
    {
        // Properties missing from the file keep their initializer defaults, because the object is
        // built through the parameterless constructor first. A file containing only the JSON
        // literal null yields a fresh default object. Malformed JSON throws.
        return JsonSerializer.Deserialize<SystemSettings>(File.ReadAllText(path), _jsonOptions) ?? new SystemSettings();
    }

    /// <summary>Writes to a temp file next to <paramref name="path"/>, then moves it over the target.</summary>
    public void Save(string path)
    {
        string json = JsonSerializer.Serialize(this, _jsonOptions);
        string tempPath = path + ".tmp";
        // The full text is written to "<path>.tmp" before the target is touched, so a failed write
        // leaves the existing settings file unchanged. The move with overwrite true then replaces
        // the target, and each save rewrites any leftover temp file.
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, path, true);
    }

    /// <summary>
    /// Each section starts as a fresh object, so a new instance, or a file that lacks the section,
    /// still has a usable object.
    /// </summary>
    [JsonPropertyName("general")]
    public GeneralSettings General { get; set; } = new();

    [JsonPropertyName("cpa")]
    public CpaSettings Cpa { get; set; } = new();

    [JsonPropertyName("colours")]
    public ColourSettings Colours { get; set; } = new();

    [JsonPropertyName("display")]
    public DisplaySettings Display { get; set; } = new();

    [JsonPropertyName("pipeline")]
    public PipelineSettings Pipeline { get; set; } = new();

    [JsonPropertyName("spa")]
    public SpaSettings Spa { get; set; } = new();

    [JsonPropertyName("ctl503")]
    public Ctl503Settings Ctl503 { get; set; } = new();

    [JsonPropertyName("welvalix")]
    public WelvalixSettings Welvalix { get; set; } = new();

    [JsonPropertyName("pngExport")]
    public PngExportSettings PngExport { get; set; } = new();

    [JsonPropertyName("csvExport")]
    public CsvExportSettings CsvExport { get; set; } = new();

    [JsonPropertyName("jsonExport")]
    public JsonExportSettings JsonExport { get; set; } = new();

    /// <summary>
    /// Path of the most recently saved/opened experiment. Empty string when no
    /// experiment has been touched yet.
    /// </summary>
    [JsonPropertyName("lastExperimentPath")]
    public string LastExperimentPath { get; set; } = "";

    /// <summary>
    /// Most-recently-used experiment paths, newest first.
    /// </summary>
    [JsonPropertyName("recentExperimentPaths")]
    public List<string> RecentExperimentPaths { get; set; } = new();

    /// <summary>
    /// Bar-chart showcase rings enabled state, keyed by RingKeys constants (e.g. "M10").
    /// Persists which rings the user has enabled so they survive app restarts.
    /// </summary>
    [JsonPropertyName("ringStates")]
    public Dictionary<string, bool> RingStates { get; set; } = new();

    /// <summary>
    /// Bar-chart showcase ring placement states, keyed by RingKeys constants (e.g. "M10").
    /// Each value is a placement-state name ("Host", "Slideout", "Window").
    /// </summary>
    [JsonPropertyName("placementStates")]
    public Dictionary<string, string> PlacementStates { get; set; } = new();

    /// <summary>Per-instrument layout overrides.</summary>
    [JsonPropertyName("layout")]
    public Dictionary<string, InstrumentLayoutOverride> Layout { get; set; } = new();

    /// <summary>
    /// Defaults to 1 both for new settings and for files that omit the key.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;
}

/// <summary>
/// One control-block widget's persisted width override — its GridSplitter-divided
/// star ratio.
/// </summary>
public sealed class InstrumentLayoutOverride
{
    /// <summary>
    /// Keyed by the hosting control column's name (e.g. "BlockHost"); value is a
    /// star-ratio string like "5.5*".
    /// </summary>
    [JsonPropertyName("tileWidths")]
    public Dictionary<string, string> TileWidths { get; set; } = new();
}

/// <summary>
/// General application preferences. Every value is a string, including the update-check choice,
/// which defaults to "Yes".
/// </summary>
public sealed class GeneralSettings
{
    [JsonPropertyName("language")]
    public string Language { get; set; } = "English";

    /// <summary>Last OnlineUpdate check date (yyyyMMdd). Read-only in UI.</summary>
    [JsonPropertyName("dateOfLastUpdateCheck")]
    public string DateOfLastUpdateCheck { get; set; } = "";

    /// <summary>
    /// The explicit key "epicInstallID" keeps its capital "ID" in the file, unlike the camel-case
    /// form the property name would otherwise get.
    /// </summary>
    [JsonPropertyName("epicInstallID")]
    public string EpicInstallId { get; set; } = "";

    [JsonPropertyName("checkWebsiteForUpdate")]
    public string CheckWebsiteForUpdate { get; set; } = "Yes";
}

/// <summary>
/// Trigger values are stored as doubles in volts. TriggerLevel has no initializer, so it starts at
/// 0 until the file sets it.
/// </summary>
public sealed class CpaSettings : IGraphTitleSettings
{
    /// <summary>
    /// Defaults to port 1 when the key is absent from the file.
    /// </summary>
    [JsonPropertyName("comPort")]
    public int ComPort { get; set; } = 1;

    /// <summary>
    /// CPA sync_src wire token: "U1" = Pin 1, the default, or "U2" = Clock A/E.
    /// </summary>
    [JsonPropertyName("syncSrc")]
    public string SyncSrc { get; set; } = "U1";

    /// <summary>Trigger Voltage in volts (default 15 mV = 0.015 V).</summary>
    [JsonPropertyName("triggerAvg")]
    public double TriggerAvg { get; set; } = 0.015;

    /// <summary>Trigger Level (one of -1,0,1,2).</summary>
    [JsonPropertyName("triggerLevel")]
    public double TriggerLevel { get; set; }

    /// <summary>
    /// Custom scope-plot title template — dynamic tags, see GraphTitles.cs.
    /// </summary>
    [JsonPropertyName("graphTitle")]
    public string GraphTitle { get; set; } = "";

    /// <summary>
    /// When true, the scope-plot title defaults to the CSV/step name;
    /// a non-empty <see cref="GraphTitle"/> wins.
    /// </summary>
    [JsonPropertyName("useCsvNameForTitle")]
    public bool UseCsvNameForTitle { get; set; }
}
