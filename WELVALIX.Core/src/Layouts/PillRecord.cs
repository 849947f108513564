/*
 * Holds one pill instance's identity, owning instrument, channel tag, module id, label, container
 * and optional display settings as JSON-mapped properties.
 */
using System.Text.Json.Serialization;
using WELVALIX.Core.UI;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// One pill's identity and value binding: a stable per-instance handle, the
/// instrument that owns it, the Setup Table channel it reads/writes, and the
/// module it drives. Every member is an explicitly named JSON property.
/// </summary>
public sealed class PillRecord
{
    /// <summary>
    /// UniqueId is the key that layout cells, strip slots, PillPlacement and PillDirectory.TryGet
    /// use to refer to this record.
    /// </summary>
    [JsonPropertyName("uniqueId")]   public string UniqueId { get; set; } = "";
    [JsonPropertyName("instrumentId")] public string InstrumentId { get; set; } = "";
    [JsonPropertyName("channelTag")] public string? ChannelTag { get; set; }
    [JsonPropertyName("moduleId")]   public string ModuleId { get; set; } = "";
    [JsonPropertyName("label")]      public string Label { get; set; } = "";

    /// <summary>The pill's component placement, copied from its kind when the
    /// record is created. See <see cref="PillKind.Container"/> for the value
    /// semantics (<c>"cell"</c> — the default — full banner + value cell).
    /// </summary>
    [JsonPropertyName("container")]  public string? Container { get; set; } = "cell";

    /// <summary>Auto-measurement display configs, one per view the running module
    /// renders. Null for a pill with no module display.</summary>
    [JsonPropertyName("displays")]   public List<WELVALIX.Core.UI.MeasurementDisplayConfig>? Displays { get; set; }

    /// <summary>Whether this tile's exempt-channels grid is in layout-columns
    /// mode — opt-in; <c>null</c> reads false. Absent in an older block reads
    /// as false.</summary>
    [JsonPropertyName("layoutColumns")]
    public bool? LayoutColumns { get; set; }
    /// <summary>
    /// Used by System.Text.Json. Properties absent from the stored block keep their defaults; for
    /// example, Container stays "cell" and Displays stays null.
    /// </summary>
    public PillRecord() { }

    /// <summary>
    /// Leaves Container at "cell" and both Displays and LayoutColumns null. AddInstrumentPills then
    /// sets Container from the kind.
    /// </summary>
    public PillRecord(string uniqueId, string instrumentId, string? channelTag, string moduleId, string label)
    {
        UniqueId = uniqueId;
        InstrumentId = instrumentId;
        ChannelTag = channelTag;
        ModuleId = moduleId;
        Label = label;
    }
}
