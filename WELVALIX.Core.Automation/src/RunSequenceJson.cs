/*
 * Provides the shared JSON options and the serialize and deserialize helpers for run sequences.
 */
using System.Text.Json;

namespace WELVALIX.Core.Automation;

public static class RunSequenceJson
{
    /// <summary>
    /// Reads match property names regardless of case, and null properties are left out on write.
    /// The explicit JsonPropertyName attributes take precedence over the camelCase policy.
    /// </summary>
    public static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(RunSequence runSequence)
        => JsonSerializer.Serialize(runSequence, SerializerOptions);

    /// <summary>
    /// Returns null when the JSON text is the literal null.
    /// </summary>
    public static RunSequence? Deserialize(string json)
        => JsonSerializer.Deserialize<RunSequence>(json, SerializerOptions);
}
