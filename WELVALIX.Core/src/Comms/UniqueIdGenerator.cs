/*
 * Produces short prefixed IDs from the first 8 lowercase hex digits of a random Guid; uniqueness
 * rests on randomness alone.
 */
namespace WELVALIX.Core.Comms;

/// <summary>
/// Generates unique IDs for steps, configurations, and cal points.
///
/// Uses 8-hex-chars of a Guid for human readability, matching the spec format:
///   step-1a2b3c4d, config-e5f6a7b8, cal-12345678
///
/// 8 hex chars = about 4 billion possible values per type.
/// </summary>
public static class UniqueIdGenerator
{
    /// <summary>
    /// Generate a unique ID with the given prefix.
    /// </summary>
    public static string Generate(string prefix)
    {
        // Format N writes 32 hex digits without hyphens, so the prefix cal yields an ID like
        // cal-1a2b3c4d.
        var guid = Guid.NewGuid().ToString("N").Substring(0, 8);
        return $"{prefix}-{guid}";
    }
}
