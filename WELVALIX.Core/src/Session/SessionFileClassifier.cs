/*
 * Pulls instrumentType values out of raw JSONL lines with plain string searching, without a JSON
 * parser. InstrumentTypesIn collects them and TargetFolder turns that set into a destination
 * folder name.
 */
namespace WELVALIX.Core.Session;

/// <summary>
/// Session file classifier. Scans a session .jsonl line window for unique instrumentType
/// values and derives a folder name per this decisions table:
///   [SingleType] → {InstrumentType}_default
///   [Multiple / 0 / errors] → _unsorted
/// </summary>
public static class SessionFileClassifier
{
    public const string UnsortedFolder = "_unsorted";

    public static IReadOnlyList<string> InstrumentTypesIn(IEnumerable<string> jsonlLines)
    {
        // A list keeps the types in first-seen order. Contains compares strings ordinally, so
        // "DMM" and "dmm" count as two types.
        var seen = new List<string>();
        foreach (var line in jsonlLines)
        {
            var t = ExtractInstrumentType(line);
            if (t != null && !seen.Contains(t))
                seen.Add(t);
        }
        return seen;
    }

    public static string TargetFolder(IReadOnlyList<string> instrumentTypes)
    {
        // Example: ["dmm"] gives "dmm_default", while ["dmm","relay"] or an empty list gives
        // "_unsorted". Blank entries are dropped before counting.
        var unique = instrumentTypes.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
        if (unique.Count != 1)
            return UnsortedFolder;
        return unique[0] + "_default";
    }

    // Minimal hand-rolled lookup. Looks for `"instrumentType":"<value>"`.
    private static string? ExtractInstrumentType(string line)
    {
        var marker = "\"instrumentType\"";
        var idx = line.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0)
            return null;
        // Only the first marker in a line is used. The value is whatever sits between the next two
        // quotes after the colon, so {"instrumentType":"dmm"} yields "dmm" and an empty value
        // yields null.
        var colon = line.IndexOf(':', idx + marker.Length);
        if (colon < 0)
            return null;
        var open = line.IndexOf('"', colon + 1);
        if (open < 0)
            return null;
        var close = line.IndexOf('"', open + 1);
        if (close < 0)
            return null;
        var val = line.Substring(open + 1, close - open - 1);
        return string.IsNullOrWhiteSpace(val) ? null : val;
    }
}
