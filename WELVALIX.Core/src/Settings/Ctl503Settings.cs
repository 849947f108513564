/*
 * Holds the other instrument's options. Its saved title flag uses a key spelled differently from
 * SpaSettings, so it is exposed to IGraphTitleSettings through an explicit mapping.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class Ctl503Settings : IGraphTitleSettings
{
    [JsonPropertyName("keyXVisible")]
    public bool KeyXVisible { get; set; }
    [JsonPropertyName("keyYVisible")]
    public bool KeyYVisible { get; set; }
    [JsonPropertyName("keyLVisible")]
    public bool KeyLVisible { get; set; }
    [JsonPropertyName("hfeMode")]
    public bool HfeMode { get; set; }
    [JsonPropertyName("vaMode")]
    public bool VaMode { get; set; }
    [JsonPropertyName("graphTitle")]
    public string GraphTitle { get; set; } = "";
    /// <summary>
    /// The JSON key is "useCSVNameForTitle", with CSV in capitals. Renaming it would stop existing
    /// files from loading this flag.
    /// </summary>
    [JsonPropertyName("useCSVNameForTitle")]
    public bool UseCSVNameForTitle { get; set; }
    /// <summary>
    /// The explicit interface member reads and writes the same backing property, so code using
    /// IGraphTitleSettings and code using this class see one value.
    /// </summary>
    bool IGraphTitleSettings.UseCsvNameForTitle { get => this.UseCSVNameForTitle; set => this.UseCSVNameForTitle = value; }
    [JsonPropertyName("calParasiticResistor")]
    public double CalParasiticResistor { get; set; } = 563600.0;
    /// <summary>
    /// The four range defaults step down by a factor of ten: 27000, 2700, 270 and 27.
    /// </summary>
    [JsonPropertyName("calResistorRange1")]
    public double CalResistorRange1 { get; set; } = 27000.0;
    [JsonPropertyName("calResistorRange2")]
    public double CalResistorRange2 { get; set; } = 2700.0;
    [JsonPropertyName("calResistorRange3")]
    public double CalResistorRange3 { get; set; } = 270.0;
    [JsonPropertyName("calResistorRange4")]
    public double CalResistorRange4 { get; set; } = 27.0;
    /// <summary>
    /// This defaults to -1, not 0, so a file without this key loads as -1.
    /// </summary>
    [JsonPropertyName("selectedGraphTypeCode")]
    public int SelectedGraphTypeCode { get; set; } = -1;
}
