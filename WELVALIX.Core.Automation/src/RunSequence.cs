/*
 * Holds a whole run sequence: the schema version, experiment name, timestamp, instrument headers
 * and ordered steps. RunSequenceJson reads and writes it. Collections default to empty arrays and
 * strings to empty strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Top-level shape of a schema-v1 run sequence.
///
/// Wire shape:
/// <code>
/// {
///   "schemaVersion": 1,
///   "experimentName": "...",
///   "utcTimestamp": "...YYYY-MM-DDTHH:MM:SSZ",
///   "instruments": [ { "alias": ..., "uniqueId": ..., "instrumentType": ..., "serialId": ..., "availableControls": [...], "dataOutputs": [...] } ],
///   "sequence": [ { "sequenceID": 1, "completeOn": [...], ...control commands... } ]
/// }
/// </code>
/// </summary>
public sealed record RunSequence
{
    /// <summary>
    /// Input JSON without schemaVersion still reads as version 1, because the serializer sets only
    /// properties that are present.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    [JsonPropertyName("experimentName")]
    public string ExperimentName { get; init; } = "";

    /// <summary>
    /// Kept as plain text; nothing here parses or checks its format.
    /// </summary>
    [JsonPropertyName("utcTimestamp")]
    public string UtcTimestamp { get; init; } = "";

    [JsonPropertyName("instruments")]
    public IReadOnlyList<InstrumentHeader> Instruments { get; init; } = Array.Empty<InstrumentHeader>();

    [JsonPropertyName("sequence")]
    public IReadOnlyList<SequenceEntry> Sequence { get; init; } = Array.Empty<SequenceEntry>();
}
