/*
 * Turns one sequence step into action requests for one instrument alias. It filters the step's
 * control keys by suffix and yields one dictionary per match. Results come lazily, in the
 * dictionary's enumeration order.
 */
using System.Collections.Generic;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Converts one SequenceEntry into the flat per-instrument request list
/// (<c>{"action": name, "value": v}</c> dictionaries).
///
/// Boolean actions with <c>true</c> are emitted as <c>{"action": name}</c>
/// alone (no <c>value</c> wrapper); explicit boolean <c>false</c> is treated
/// as "not specified" and emits nothing.
///
/// Keys prefixed with <c>userDisplay_</c> are display labels, not control
/// commands, and are skipped.
/// </summary>
public static class RunSequenceFlatRequests
{
    private const string MetadataPrefix = "userDisplay_";

    /// <summary>
    /// Yield one request per declared control-name suffix matching <paramref name="alias"/>.
    /// Names without the alias suffix are ignored — they belong to a different
    /// instrument and will be filtered by that instrument's own From call.
    /// </summary>
    public static IEnumerable<IReadOnlyDictionary<string, object>> From(SequenceEntry entry, string alias)
    {
        // From is an iterator, so these checks run on the first MoveNext, not when From is called.
        if (entry is null)
            throw new System.ArgumentNullException(nameof(entry));
        if (string.IsNullOrEmpty(alias))
            throw new System.ArgumentException("alias is required.", nameof(alias));

        // Example: alias "ctl503_main" gives suffix "_ctl503_main", so key
        // "setVoltage_ctl503_main" yields action "setVoltage".
        var suffix = "_" + alias;
        foreach (var (key, value) in entry.Controls)
        {
            if (key.StartsWith(MetadataPrefix, System.StringComparison.Ordinal))
                continue;
            if (!key.EndsWith(suffix, System.StringComparison.Ordinal))
                continue;
            // Strips the suffix. A key that equals the suffix alone leaves an empty name and is
            // skipped.
            var control = key[..^suffix.Length];
            if (control.Length == 0)
                continue;

            // Only a value held as a CLR bool takes this branch. Any other type goes to the value
            // form below.
            if (value is bool b)
            {
                if (b)
                    yield return new Dictionary<string, object>
                    {
                        ["action"] = control,
                    };
                // boolean false is treated as "not specified".
                continue;
            }

            // Every non-bool value, null included, is passed through unchanged under "value".
            yield return new Dictionary<string, object>
            {
                ["action"] = control,
                ["value"] = value,
            };
        }
    }
}
