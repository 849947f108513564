/*
 * Defines the saved options for PNG, CSV and JSON export, plus a sound flag. Each export class
 * carries the same naming trio: autoName, prefix and nextCounter. Each also has a relative
 * fileLocation that defaults to "results".
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class PngExportSettings
{
    [JsonPropertyName("includeSubGraph")]
    public bool IncludeSubGraph { get; set; } = true;
    [JsonPropertyName("includeGraphTitle")]
    public bool IncludeGraphTitle { get; set; }
    [JsonPropertyName("includeGraphType")]
    public bool IncludeGraphType { get; set; }
    [JsonPropertyName("includeTopRibbon")]
    public bool IncludeTopRibbon { get; set; }
    [JsonPropertyName("includeLeftRibbon")]
    public bool IncludeLeftRibbon { get; set; }
    [JsonPropertyName("includeRightRibbon")]
    public bool IncludeRightRibbon { get; set; }
    /// <summary>
    /// This flag and AudioSettings.ShutterSound are separate stored values, both defaulting to
    /// true. Nothing in these classes links them.
    /// </summary>
    [JsonPropertyName("playShutterSound")]
    public bool PlayShutterSound { get; set; } = true;
    [JsonPropertyName("useCsvFilename")]
    public bool UseCsvFilename { get; set; }
    [JsonPropertyName("fileLocation")]
    public string FileLocation { get; set; } = "results";
    [JsonPropertyName("autoName")]
    public bool AutoName { get; set; } = true;
    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = "Capture";
    /// <summary>
    /// The counter is a saved property, so whatever value was last stored is reloaded with the
    /// file.
    /// </summary>
    [JsonPropertyName("nextCounter")]
    public int NextCounter { get; set; } = 1;
}

/// <summary>
/// CsvExportSettings has the same shape as JsonExportSettings. Keeping them as separate types lets
/// each format store its own prefix, counter and location.
/// </summary>
public sealed class CsvExportSettings
{
    [JsonPropertyName("includeGraphTitle")]
    public bool IncludeGraphTitle { get; set; }
    [JsonPropertyName("includeGraphType")]
    public bool IncludeGraphType { get; set; }
    [JsonPropertyName("autoExportOnStop")]
    public bool AutoExportOnStop { get; set; }
    [JsonPropertyName("fileLocation")]
    public string FileLocation { get; set; } = "results";
    [JsonPropertyName("autoName")]
    public bool AutoName { get; set; } = true;
    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = "Export";
    [JsonPropertyName("nextCounter")]
    public int NextCounter { get; set; } = 1;
}

public sealed class JsonExportSettings
{
    [JsonPropertyName("includeGraphTitle")]
    public bool IncludeGraphTitle { get; set; }
    [JsonPropertyName("includeGraphType")]
    public bool IncludeGraphType { get; set; }
    [JsonPropertyName("autoExportOnStop")]
    public bool AutoExportOnStop { get; set; }
    [JsonPropertyName("fileLocation")]
    public string FileLocation { get; set; } = "results";
    [JsonPropertyName("autoName")]
    public bool AutoName { get; set; } = true;
    [JsonPropertyName("prefix")]
    public string Prefix { get; set; } = "Export";
    [JsonPropertyName("nextCounter")]
    public int NextCounter { get; set; } = 1;
}

/// <summary>
/// This holds a single shutter sound flag, which defaults to true.
/// </summary>
public sealed class AudioSettings
{
    [JsonPropertyName("shutterSound")]
    public bool ShutterSound { get; set; } = true;
}
