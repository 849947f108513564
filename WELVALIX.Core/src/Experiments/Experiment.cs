/*
 * Defines the experiment document that ExperimentFile reads and writes as JSON, plus a small
 * mutation helper. Experiment holds the instrument connection rows, notes, log, LXI addresses, an
 * optional workspace strip layout and the pill directory. Each property carries an explicit JSON
 * name, so renaming a C# property does not change the file format. ExperimentCalPathUpdater edits
 * one instrument row in place and reports whether anything changed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// Root of one experiment file; the collections start empty, so a new or sparsely written
/// experiment can be iterated without null checks.
/// </summary>
public sealed class Experiment
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Order is significant: the first row is taken as the active instrument, and palette slots and
    /// pills are tied to each row's Id.
    /// </summary>
    [JsonPropertyName("instruments")]
    public List<ConnectionConfig> Instruments { get; set; } = new();

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonPropertyName("log")]
    public List<LogEntry> Log { get; set; } = new();

    [JsonPropertyName("lxiAddresses")]
    public List<LxiAddress> LxiAddresses { get; set; } = new();

    /// <summary>F31f3: Three-strip workspace layout (display, actionStrip, infoStrip).</summary>
    [JsonPropertyName("workspace")]
    public WorkspaceLayout? Workspace { get; set; }

    /// <summary>Central pill directory. Replaces per-instrument Layout field (legacy shape).</summary>
    [JsonPropertyName("pillDirectory")]
    public PillDirectory PillDirectory { get; set; } = new();
}

/// <summary>F31f3: Workspace layout container (three named strips + future sections).</summary>
public sealed class WorkspaceLayout
{
    /// <summary>F31f3: Display strip layout (centre workspace placements).</summary>
    [JsonPropertyName("display")]
    public DisplayLayout? Display { get; set; }

    /// <summary>F31f3: Action Strip layout (top command strip).</summary>
    [JsonPropertyName("actionStrip")]
    public ActionStripLayout? ActionStrip { get; set; }

    /// <summary>F31f3: Info Strip layout (right utility pane, fixed 350 px width).</summary>
    [JsonPropertyName("infoStrip")]
    public InfoStripLayout? InfoStrip { get; set; }
}

public sealed class LxiAddress
{
    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}

public sealed class LogEntry
{
    /// <summary>
    /// Defaults to DateTime.MinValue when absent from the file; this type stores the value as given
    /// and converts nothing to UTC.
    /// </summary>
    [JsonPropertyName("timestampUtc")]
    public DateTime TimestampUtc { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>
/// Helpers for <see cref="Experiment"/> mutation commands. Pure logic; no WPF.
/// </summary>
public static class ExperimentCalPathUpdater
{
    /// <summary>
    /// Sets the cal-file path for the instrument identified by <paramref name="instrumentId"/> (case-insensitive match).
    /// Returns <c>true</c> when the experiment was modified, <c>false</c> when the path was already set or no matching instrument was found.
    /// Paired same-type instruments are first-class (ADR-0007), so the target instrument is resolved by its stable id.
    /// </summary>
    public static bool TryUpdate(Experiment experiment, string instrumentId, string calPath)
    {
        // Takes the first row whose Id matches ignoring case; with duplicate ids, later rows are
        // never updated.
        var target = System.Linq.Enumerable.FirstOrDefault(experiment.Instruments, i =>
            string.Equals(i.Id, instrumentId, StringComparison.OrdinalIgnoreCase));
        if (target == null) return false;
        // The comparison is ordinal, so a path differing only in letter case counts as a change
        // and is written.
        if (string.Equals(target.CalFilePath, calPath, StringComparison.Ordinal))
        {
            // No-op: same path already set.
            return false;
        }
        target.CalFilePath = calPath;
        return true;
    }
}
