/*
 * Turns one catalogue section into a typed Collector-Supply config: the two option-pill flags read
 * from the section's loose Config dictionary, in the way StepGeneratorConfig reads its flags.
 */
using System.Collections.Generic;

namespace WELVALIX.Core.Instruments;

/// <summary>
/// A Collector-Supply section's optional Pulse and Auto Z pills, read from a catalogue section's
/// opaque <see cref="TileDef.Config"/> bag.
/// </summary>
public sealed record CollectorSupplyConfig
{
    public bool ShowPulse { get; init; }
    public bool ShowAutoZ { get; init; }

    /// <summary>Builds a config from a catalogue section; a missing key reads as false.</summary>
    public static CollectorSupplyConfig FromSection(TileDef section) =>
        new() { ShowPulse = ReadBool(section.Config, "showPulse"), ShowAutoZ = ReadBool(section.Config, "showAutoZ") };

    /// <summary>True only for a boxed true or for text that bool.TryParse reads as true.</summary>
    private static bool ReadBool(Dictionary<string, object> cfg, string key) =>
        cfg.TryGetValue(key, out var v) && (v is bool b ? b : bool.TryParse(v?.ToString(), out var p) && p);
}
