/*
 * Produces the next free "unknown_NN" component name from the names already in use, one above the
 * highest number found.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Allocates the next "unknown_NN" name for a component that has no RefDes. Sequential,
/// zero-padded to 2 digits; scans the existing names for the highest unknown_NN and
/// returns the next. Pure (no state).
/// </summary>
public static class WelvalixUnknownComponentNamer
{
    private const string Prefix = "unknown_";

    /// <summary>
    /// The next unknown_NN given the already-existing names (any order; non-unknown_ names
    /// ignored; NN parsed when numeric). "unknown_01", "unknown_03" → "unknown_04".
    /// </summary>
    public static string Next(System.Collections.Generic.IEnumerable<string>? existingNames)
    {
        int max = 0;
        if (existingNames is not null)
        {
            foreach (string n in existingNames)
            {
                if (string.IsNullOrEmpty(n)) continue;
                // The prefix match ignores case, so "Unknown_12" counts, but the returned name
                // always uses the lower-case prefix.
                if (!n.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // The text after the prefix must parse whole as an integer. "unknown_7" gives 7
                // and "unknown_7a" is skipped; a leading sign is allowed, so negatives never raise
                // max.
                if (int.TryParse(n.AsSpan(Prefix.Length), System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture, out int v) && v > max)
                    max = v;
            }
        }
        // D2 sets only a minimum width: max 0 gives "unknown_01" and max 99 gives "unknown_100".
        return $"{Prefix}{max + 1:D2}";
    }
}
