/*
 * Holds one snapshot of stat values keyed by source name, together with a matching map of which
 * sources can be reset, stamped in UTC when the object is created.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// A snapshot of per-channel measurement statistics, ready for Sync binding.
/// Keys follow the {Channel}_{Stat} convention (e.g., "ch1_averaged", "ch1_max_positive").
/// </summary>
public sealed class MeasurementStats
{
    /// <summary>Variable name → value.</summary>
    public Dictionary<string, double> Values { get; }

    /// <summary>Variable name → true if this source supports a "reset" action.</summary>
    public Dictionary<string, bool> Resettable { get; }

    /// <summary>When these stats were last computed.</summary>
    public DateTime Timestamp { get; } = DateTime.UtcNow;

    /// <summary>
    /// The dictionaries are stored as given, not copied; GetStats builds fresh ones for each
    /// snapshot.
    /// </summary>
    public MeasurementStats(Dictionary<string, double> values, Dictionary<string, bool> resettable)
    {
        Values = values;
        Resettable = resettable;
    }
}
