/*
 * Defines a workflow record and its JSON helpers. Its properties carry no name attributes, so the
 * camelCase policy alone sets the wire names, such as targetInstrument. A missing schemaVersion
 * reads as 1.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Top-level shape of a workflow: a target instrument alias and its
/// ordered steps.
/// </summary>
public sealed record Workflow
{
    public int SchemaVersion { get; init; } = 1;

    public string TargetInstrument { get; init; } = "";

    public IReadOnlyList<WorkflowStep> Steps { get; init; } = [];
}

public static class WorkflowJson
{
    /// <summary>
    /// Unlike RunSequenceJson, these options camel-case dictionary keys and write null properties
    /// rather than omitting them.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static string Serialize(Workflow workflow)
        => JsonSerializer.Serialize(workflow, SerializerOptions);

    public static Workflow? Deserialize(string json)
        => JsonSerializer.Deserialize<Workflow>(json, SerializerOptions);
}
