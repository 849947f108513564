/*
 * Holds one instrument's options. It satisfies IGraphTitleSettings directly through its public
 * GraphTitle and UseCsvNameForTitle properties.
 */
using WELVALIX.Core.UI;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class SpaSettings : IGraphTitleSettings
{
    /// <summary>
    /// This has no initializer, so it is null on a new instance and after loading a file without
    /// this key. Readers must allow for null.
    /// </summary>
    [JsonPropertyName("measurementDisplays")]
    public List<MeasurementDisplayConfig> MeasurementDisplays { get; set; }
    [JsonPropertyName("decimalPlaces")]
    public int DecimalPlaces { get; set; } = 5;
    [JsonPropertyName("autoRunOnConnect")]
    public int AutoRunOnConnect { get; set; } = 1;
    /// <summary>
    /// The `[]` starts an empty dictionary, so a missing key yields no entries rather than null.
    /// </summary>
    [JsonPropertyName("calFixtureResistances")]
    public Dictionary<string, double> CalFixtureResistances { get; set; } = [];
    [JsonPropertyName("leftRibbonCols")]
    public int LeftRibbonCols { get; set; } = 2;
    [JsonPropertyName("rightRibbonCols")]
    public int RightRibbonCols { get; set; } = 2;
    [JsonPropertyName("graphTitle")]
    public string GraphTitle { get; set; } = "";
    [JsonPropertyName("useCsvNameForTitle")]
    public bool UseCsvNameForTitle { get; set; }
}
