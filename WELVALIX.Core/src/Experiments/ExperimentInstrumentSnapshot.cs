/*
 * Fingerprints an experiment's instrument rows so two reads can be compared. Capture turns each
 * row into an id|transport|address token and sorts the tokens, and AreEquivalent compares two such
 * arrays ignoring case.
 */
using System;
using System.Linq;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// Interim fix: Off-thread rebuilds wipe in-memory instrument rows until disk reloads. Capture/compare
/// <see cref="Experiment.Instruments"/> to skip invalidating editor state on spurious mtime bumps.
/// </summary>
public static class ExperimentInstrumentSnapshot
{
    /// <summary>Returns normalised <c>id|transport|address</c> tokens per instrument (sorted ordinal, case-insensitive, for determinism).</summary>
    public static string[] Capture(Experiment? experiment)
    {
        if (experiment == null) return Array.Empty<string>();
        // Sorting makes row order irrelevant: swapped rows give the same array, while an address
        // change such as COM3 to COM4 does not.
        return experiment.Instruments
            .Select(i => $"{i.Id}|{i.Transport}|{i.Address}")
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static bool AreEquivalent(string[] before, string[] after) =>
        before.SequenceEqual(after, StringComparer.OrdinalIgnoreCase);
}
