/*
 * Holds the colour values for graph, table, control and canvas areas as plain integers, written in
 * hex, and maps each one to the camelCase JSON key named in its attribute.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class ColourSettings
{
    /// <summary>
    /// This has no initializer, so a new instance, or a file without this key, leaves it at 0.
    /// TableText behaves the same way.
    /// </summary>
    [JsonPropertyName("graphPaper")]
    public int GraphPaper { get; set; }
    [JsonPropertyName("graphText")]
    public int GraphText { get; set; } = 0xFFFFFF;
    [JsonPropertyName("graphMajor")]
    public int GraphMajor { get; set; } = 0x008800;
    [JsonPropertyName("graphMinor")]
    public int GraphMinor { get; set; } = 0x003300;
    [JsonPropertyName("graphBackground")]
    public int GraphBackground { get; set; } = 0x0C0C0C;
    [JsonPropertyName("tablePaperOdd")]
    public int TablePaperOdd { get; set; } = 0xD7D7D7;
    [JsonPropertyName("tablePaperEven")]
    public int TablePaperEven { get; set; } = 0xE6E6E6;
    [JsonPropertyName("tableText")]
    public int TableText { get; set; }
    [JsonPropertyName("controlBackground")]
    public int ControlBackground { get; set; } = 0x0C0C0C;
    [JsonPropertyName("controlPaper")]
    public int ControlPaper { get; set; } = 0x0C0C0C;
    [JsonPropertyName("controlPaperActive")]
    public int ControlPaperActive { get; set; } = 0xDC902B;
    [JsonPropertyName("controlText")]
    public int ControlText { get; set; } = 0xFFFFFF;
    [JsonPropertyName("controlTextDim")]
    public int ControlTextDim { get; set; } = 0x414141;
    [JsonPropertyName("masterCanvas")]
    public int MasterCanvas { get; set; } = 0x1E1E1E;
    /// <summary>
    /// The JSON key names must stay as written, or values saved in existing files will no longer
    /// load into these properties.
    /// </summary>
    [JsonPropertyName("smorgasbordBackground")]
    public int SmorgasbordBackground { get; set; } = 0x202020;
}
