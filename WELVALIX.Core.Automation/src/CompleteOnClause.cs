/*
 * JSON shape of one completion clause: a timeout in seconds or an event and optional stop reason,
 * plus an action that defaults to "next".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Automation;

public sealed record CompleteOnClause
{
    [JsonPropertyName("event")]
    public string? Event { get; init; }

    [JsonPropertyName("stopReason")]
    public string? StopReason { get; init; }

    [JsonPropertyName("timeout")]
    public double? Timeout { get; init; }

    [JsonPropertyName("then")]
    public string Then { get; init; } = "next";
}
