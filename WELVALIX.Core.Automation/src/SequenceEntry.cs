/*
 * Represents one step of a run sequence: fixed step, timing and gate fields, plus a catch-all
 * dictionary. The dictionary receives every other JSON property, and RunSequenceFlatRequests later
 * splits it by instrument alias. When read from JSON, the catch-all values arrive as JsonElement
 * instances. On write, its entries are emitted as top-level properties of the step.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Automation;

/// <summary>
/// One element of <see cref="RunSequence.Sequence"/>. Schema carries:
/// <list type="bullet">
/// <item><c>sequenceID</c> — step identifier.</item>
/// <item><c>completeOn</c> — gate clauses.</item>
/// <item><c>maxLength</c>/<c>prePause</c>/<c>postPause</c> — timing limits.</item>
/// <item>every other key — control-name field whose value is a number, string,
///   or boolean.</item>
/// </list>
///
/// Unknown control-name keys are preserved on deserialize via the
/// <see cref="JsonExtensionDataAttribute"/> bucket.
/// </summary>
public sealed record SequenceEntry
{
    /// <summary>
    /// Defaults to 0 when the JSON omits it; nothing here checks that identifiers are unique.
    /// </summary>
    [JsonPropertyName("sequenceID")]
    public int SequenceID { get; init; }

    /// <summary>
    /// Null means the field was absent. With RunSequenceJson's options, a null is also omitted on
    /// write.
    /// </summary>
    [JsonPropertyName("maxLength")]
    public double? MaxLength { get; init; }

    [JsonPropertyName("prePause")]
    public double? PrePause { get; init; }

    [JsonPropertyName("postPause")]
    public double? PostPause { get; init; }

    [JsonPropertyName("completeOn")]
    public IReadOnlyList<CompleteOnClause> CompleteOn { get; init; } = Array.Empty<CompleteOnClause>();

    /// <summary>
    /// Control-name bucket. Keys ending in <c>_alias</c> are routed only to
    /// that instrument's request.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object?> Controls { get; init; } = new();
}
