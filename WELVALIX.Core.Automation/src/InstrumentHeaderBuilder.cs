/*
 * Turns probe entries into instrument headers, one per entry, in input order. Build walks the
 * entries once and counts each instrument type in a dictionary. AliasFor uses that count to give
 * the first instance a _main suffix and later instances a numbered suffix. Control and output
 * lists come from exact type matches, and every header of a type gets the same static array.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Builds instrument headers from probe entries. Per-type controls and
/// dataOutputs are looked up by instrument type; every other type gets
/// empty lists.
/// </summary>
public static class InstrumentHeaderBuilder
{
    /// <summary>
    /// This one array instance is handed to every CTL503 header, so a change to it would show in
    /// all of them.
    /// </summary>
    private static readonly IReadOnlyList<string> _ctl503Controls = new[]
    {
        "hvStart", "hvStop", "hvToggle",
        "sweepStart", "sweepStop", "sweepToggle",
        "openSerial", "closeSerial",
        "togglePolarity",
        "toggleStepPolarity",
        "toggleStepMode",
        "toggleOffsetPolarity",
        "setGraphType",
        "setVoltage", "incrementVoltage", "decrementVoltage",
        "setCurrent", "incrementCurrent", "decrementCurrent",
        "setPower", "incrementPower", "decrementPower",
        "cycleAutoZ",
        "setStepCount", "incrementCount", "decrementCount",
        "setStepSize", "incrementStep", "decrementStep",
        "setOffset", "incrementOffset", "decrementOffset",
        "cycleOffsetRange",
        "cyclePulse", "cycleBaseGatePulse",
        "applyDutPreset", "configureSweep",
        "refreshConfig", "snapshot", "setSampleRateHz",
    };

    private static readonly IReadOnlyList<string> _ctl503Outputs = new[]
    {
        "vc", "ic", "vr", "vb", "tib", "tvb", "step", "entry", "totalSteps", "pointCount",
    };

    /// <summary>
    /// Build per-instrument headers from schema-probe entries. Aliases are
    /// ordinal-suffixed when an instrument type appears multiple times so
    /// ranges and commands can address each instance unambiguously.
    /// </summary>
    public static IReadOnlyList<InstrumentHeader> Build(IReadOnlyList<Entry> entries)
    {
        var headers = new List<InstrumentHeader>(entries.Count);
        var ordinalByType = new Dictionary<string, int>();

        // Deconstructs each record struct into its three positional fields.
        foreach (var (uniqueId, instrumentType, serialId) in entries)
        {
            // A null type becomes the empty string, so it can serve as a dictionary key and still
            // receive an alias.
            var safeType = instrumentType ?? "";
            // An unseen type leaves ordinal at 0. The counter is bumped before the alias is built,
            // so the ordinals passed on run 0, 1, 2 for each type.
            ordinalByType.TryGetValue(safeType, out var ordinal);
            ordinalByType[safeType] = ordinal + 1;
            var alias = AliasFor(safeType, ordinal);

            // UniqueId is copied as given, even when null.
            headers.Add(new InstrumentHeader
            {
                Alias = alias,
                UniqueId = uniqueId,
                InstrumentType = safeType,
                SerialId = string.IsNullOrEmpty(serialId) ? "unknown" : serialId,
                AvailableControls = ControlsForType(safeType),
                DataOutputs = OutputsForType(safeType),
            });
        }

        return headers;
    }

    private static string AliasFor(string instrumentType, int index)
    {
        // Lowercases the type, turns each run of non-alphanumeric characters into a single
        // underscore, then trims underscores from both ends. For example, "CTL-503 A" becomes
        // "ctl_503_a".
        var lower = instrumentType.ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        var prevUnderscore = false;
        foreach (var c in lower)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                prevUnderscore = false;
            }
            else if (!prevUnderscore)
            {
                sb.Append('_');
                prevUnderscore = true;
            }
        }
        var safe = sb.ToString().Trim('_');
        // Index 0 gives "ctl503_main", index 1 gives "ctl503_2" and index 2 gives "ctl503_3", so
        // no alias ends in _1. An empty or all-symbol type yields "_main" or "_2".
        return index == 0 ? $"{safe}_main" : $"{safe}_{index + 1}";
    }

    private static IReadOnlyList<string> ControlsForType(string instrumentType)
    {
        // The match is exact and case-sensitive, so "ctl503" falls through to the empty list.
        return instrumentType switch
        {
            "CTL503" => _ctl503Controls,
            _ => Array.Empty<string>(),
        };
    }

    private static IReadOnlyList<string> OutputsForType(string instrumentType)
    {
        return instrumentType switch
        {
            "CTL503" => _ctl503Outputs,
            _ => Array.Empty<string>(),
        };
    }

    /// <summary>Minimal probe shape: just what InstrumentHeader needs.</summary>
    public readonly record struct Entry(string UniqueId, string InstrumentType, string SerialId);
}
