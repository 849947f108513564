/*
 * Holds one instrument's entry in a run sequence's instruments list as an immutable record. Each
 * property maps to a fixed camelCase JSON name. When a field is absent, the property keeps its
 * initializer: an empty string or an empty list.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Schema-v1 header for an instrument declared in a run sequence.
/// JSON property names follow the camelCase convention; the explicit
/// attributes spell them out.
/// </summary>
public sealed record InstrumentHeader
{
    /// <summary>Unique key within the sequence; ordinal-suffixed when the same instrumentType appears more than once.</summary>
    [JsonPropertyName("alias")]
    public string Alias { get; init; } = "";

    /// <summary>Logical instrument identity.</summary>
    [JsonPropertyName("uniqueId")]
    public string UniqueId { get; init; } = "";

    /// <summary>
    /// Raw type string. The builder compares it exactly against its known types to choose the
    /// control and output lists.
    /// </summary>
    [JsonPropertyName("instrumentType")]
    public string InstrumentType { get; init; } = "";

    /// <summary>
    /// The builder stores "unknown" here when the probe supplied a null or empty serial.
    /// </summary>
    [JsonPropertyName("serialId")]
    public string SerialId { get; init; } = "";

    /// <summary>
    /// Command names this instrument accepts. The builder leaves it empty for any type that has no
    /// list.
    /// </summary>
    [JsonPropertyName("availableControls")]
    public IReadOnlyList<string> AvailableControls { get; init; } = [];

    /// <summary>Per-instrument data output column names in emission order.</summary>
    [JsonPropertyName("dataOutputs")]
    public IReadOnlyList<string> DataOutputs { get; init; } = [];
}
