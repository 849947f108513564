/*
 * Holds display options and derives two values from the stored text size name. Those derived
 * values are marked JsonIgnore, so they are never written to the settings file.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class DisplaySettings
{
    [JsonPropertyName("markerMode")]
    public int MarkerMode { get; set; }
    [JsonPropertyName("metadataOverlayBehind")]
    public int MetadataOverlayBehind { get; set; } = 1;
    [JsonPropertyName("ribbonGap")]
    public int RibbonGap { get; set; } = 2;
    [JsonPropertyName("graphTextSize")]
    public string GraphTextSize { get; set; } = "large";
    [JsonPropertyName("keyLTextSize")]
    public int KeyLTextSize { get; set; } = 1;

    /// <summary>
    /// The name is lowercased with invariant rules, so "Large" also gives 1.36. A null or unknown
    /// name falls back to 1.00, the same as "small".
    /// </summary>
    [JsonIgnore]
    public double GraphTextSizeMultiplier => this.GraphTextSize?.ToLowerInvariant() switch
    {
        "xsmall" => 0.82,
        "small" => 1.00,
        "normal" => 1.18,
        "large" => 1.36,
        _ => 1.00,
    };

    /// <summary>
    /// This uses the same name table as the multiplier, so the two stay in step. The default
    /// "large" gives 3, and a null or unknown name gives 1.
    /// </summary>
    [JsonIgnore]
    public int GraphTextSizeMode => this.GraphTextSize?.ToLowerInvariant() switch
    {
        "xsmall" => 0,
        "small" => 1,
        "normal" => 2,
        "large" => 3,
        _ => 1,
    };
}
