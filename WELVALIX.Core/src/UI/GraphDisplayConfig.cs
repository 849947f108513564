/*
 * Holds graph grid density settings for JSON config: 10 major divisions across, 8 up and 5 minor
 * subdivisions per major by default.
 */
namespace WELVALIX.Core.UI;

using System.Text.Json.Serialization;

public sealed class GraphDisplayConfig
{
    [JsonPropertyName("majorDivisionsX")]
    public int MajorDivisionsX { get; set; } = 10;

    [JsonPropertyName("majorDivisionsY")]
    public int MajorDivisionsY { get; set; } = 8;

    [JsonPropertyName("minorPerMajor")]
    public int MinorPerMajor { get; set; } = 5;
}
