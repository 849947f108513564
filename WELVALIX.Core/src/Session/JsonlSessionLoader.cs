/*
 * Rebuilds replay points from a line-based JSON log. LoadFile reads each line and passes it to
 * ParseLine, keeping only the lines that produce a point, in file order.
 */
using System.Text.Json;

namespace WELVALIX.Core.Session;

/// <summary>
/// The channel 2 fields are nullable and default to null, so a record from a one-channel session
/// leaves them unset.
/// </summary>
public readonly record struct SpaReplayPoint(
    long TimestampMicroseconds,
    double Ch1Current,
    int Ch1Range,
    bool Ch1Stable,
    double? Ch2Current = null,
    int? Ch2Range = null,
    bool? Ch2Stable = null);

public static class JsonlSessionLoader
{
    // Returns null for any line that isn't a parseable measurement record
    // (wrong type, missing required fields, malformed JSON). Caller iterates
    // and skips nulls.
    public static SpaReplayPoint? ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        JsonDocument doc;
        // The bare catch turns any parse failure into a skipped line instead of stopping the load.
        try { doc = JsonDocument.Parse(line); }
        catch { return null; }

        // The document is disposed when this block ends, after the needed values have been copied
        // into locals.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A line counts only if "type" is exactly "measurement" and ch1_current is numeric.
            // Everything else below is optional.
            if (!root.TryGetProperty("type", out JsonElement t) || t.ValueKind != JsonValueKind.String || t.GetString() != "measurement") return null;
            if (!root.TryGetProperty("ch1_current", out JsonElement cur) || cur.ValueKind != JsonValueKind.Number || !cur.TryGetDouble(out double ch1Cur)) return null;

            // A missing t, or one that is not a whole number (for example 1.5), becomes 0.
            long ts = root.TryGetProperty("t", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.Number && tEl.TryGetInt64(out long tsVal) ? tsVal : 0L;
            int ch1Range = root.TryGetProperty("ch1_range", out JsonElement rEl) && rEl.ValueKind == JsonValueKind.Number && rEl.TryGetInt32(out int rVal) ? rVal : 0;
            // Only a JSON literal true counts as stable. The string "true" or the number 1 gives
            // false.
            bool ch1Stable = root.TryGetProperty("ch1_stable", out JsonElement sEl) && sEl.ValueKind == JsonValueKind.True;

            double? ch2Cur = root.TryGetProperty("ch2_current", out JsonElement c2El) && c2El.ValueKind == JsonValueKind.Number && c2El.TryGetDouble(out double c2Val) ? c2Val : null;
            int? ch2Range = root.TryGetProperty("ch2_range", out JsonElement r2El) && r2El.ValueKind == JsonValueKind.Number && r2El.TryGetInt32(out int r2Val) ? r2Val : null;
            // Unlike ch1_stable, a key that is present gives true or false, while an absent key
            // gives null. This keeps "not reported" apart from "not stable".
            bool? ch2Stable = root.TryGetProperty("ch2_stable", out JsonElement s2El) ? (s2El.ValueKind == JsonValueKind.True) : null;

            return new SpaReplayPoint(ts, ch1Cur, ch1Range, ch1Stable, ch2Cur, ch2Range, ch2Stable);
        }
    }

    // Loads all parseable measurement records, preserving order.
    public static List<SpaReplayPoint> LoadFile(string path)
    {
        List<SpaReplayPoint> list = [];
        // A missing file gives an empty list rather than an exception.
        if (!File.Exists(path)) return list;

        using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader sr = new(fs);
        string? line;
        while ((line = sr.ReadLine()) is not null)
        {
            // Blank and malformed lines come back as null here and are dropped, so the list
            // indices do not match file line numbers.
            SpaReplayPoint? pt = ParseLine(line);
            if (pt.HasValue) list.Add(pt.Value);
        }
        return list;
    }

}
