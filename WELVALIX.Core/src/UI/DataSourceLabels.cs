/*
 * Turns a stat-source key into a display label by finding which known stat suffix ends the key and
 * then rendering the name part before it. A caller-supplied resolver can name that part; otherwise
 * names like "ch1" are rewritten locally, and channel current stats gain the word "Current". Keys
 * with no known suffix are split at underscores and title-cased word by word.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Resolves a Sync-pool data source key ("{Name}_{Stat}") to its
/// human-readable label: a channel/instrument name followed by a display
/// stat name, else falls back to splitting the key at underscores and
/// title-casing the words.
/// </summary>
public static class DataSourceLabels
{
    /// <summary>
    /// Stat-name suffix → display label.  Checked LONGEST-FIRST against a
    /// key's suffix (see <see cref="Format"/>) so a longer stat suffix wins
    /// over a shorter one it ends with.
    /// </summary>
    private static readonly Dictionary<string, string> StatLabels =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["live"] = "Live",
            ["averaged"] = "Averaged",
            ["max_positive"] = "Max+",
            ["max_negative"] = "Max-",
            ["mean"] = "Mean",
            ["rms"] = "RMS",
            ["peak_to_peak"] = "Peak-Peak",
            ["resistance"] = "Resistance",
            ["null_offset"] = "Null Current",
            ["stability"] = "Stability",
        };

    /// <summary>The stat-suffixes a CURRENT reading carries.</summary>
    private static readonly HashSet<string> CurrentStats = new(StringComparer.OrdinalIgnoreCase)
        { "live", "averaged", "max_positive", "max_negative", "mean", "rms", "peak_to_peak" };

    /// <summary>
    /// Resolve a Sync-pool data source key to its human-readable label.
    ///
    /// When <paramref name="channelLabelResolver"/> returns a label for the
    /// name part, the result is "LABEL STAT". Otherwise the name part is
    /// formatted locally; a channel ("ch…") with a current stat reads
    /// "NAME Current STAT", everything else "NAME STAT".
    /// </summary>
    public static string Format(string key, Func<string, string?>? channelLabelResolver = null)
    {
        // Sorting by suffix length tries the 12-character stats before the 3-character ones.
        // Trace: "ch1_max_positive" matches "max_positive" and leaves "ch1". With no resolver
        // label that becomes "Ch.1", and because it is a current stat the result is "Ch.1 Current
        // Max+".
        foreach (var (statKey, statLabel) in StatLabels.OrderByDescending(k => k.Key.Length))
        {
            if (!key.EndsWith("_" + statKey, StringComparison.OrdinalIgnoreCase)) continue;
            // Drops the suffix and its underscore; for example, 16 characters minus 13 leaves
            // "ch1".
            var instrument = key[..^(statKey.Length + 1)];
            var fromBackend = channelLabelResolver?.Invoke(instrument);
            // A null resolver, or a null or empty answer from it, falls through to local
            // formatting.
            if (!string.IsNullOrEmpty(fromBackend))
                return fromBackend + " " + statLabel;
            var name = FormatChannel(instrument);
            // The test runs on the raw name, so any name starting with "ch" in any case gets
            // "Current" with a current stat. Stats such as "resistance" or "null_offset" never get
            // it.
            if (instrument.StartsWith("ch", StringComparison.OrdinalIgnoreCase)
                && CurrentStats.Contains(statKey))
                return name + " Current " + statLabel;
            return name + " " + statLabel;
        }
        // Unrecognized suffix: still title-case the underscore-split words.
        return string.Join(' ', key.Split('_')
            .Select(w => w.Length == 0 ? w : char.ToUpper(w[0]) + w[1..]));
    }

    /// <summary>"ch1" → "Ch.1", otherwise upper-case the first letter.</summary>
    private static string FormatChannel(string channel)
    {
        // A digit must follow "ch" directly: "ch12" becomes "Ch.12", while "chamber" becomes
        // "Chamber" and "ch" alone becomes "Ch".
        if (channel.Length >= 3 && channel.StartsWith("ch", StringComparison.OrdinalIgnoreCase)
            && char.IsDigit(channel[2]))
            return "Ch." + channel[2..];
        // An empty name stays empty; only the first character changes, and the rest keeps its
        // case.
        return channel.Length == 0 ? channel
            : char.ToUpper(channel[0]) + channel[1..];
    }
}
