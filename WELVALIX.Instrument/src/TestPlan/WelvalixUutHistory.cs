/*
 * Reads a board's per-pin test ledger and formats one entry for display; nothing here writes to
 * the UUT.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Globalization;

/// <summary>
/// READ-ONLY view over a UUT's per-pin test history. Never assumes the uid exists or that any
/// tests are recorded — unknown uid or no ledger entry both read as an empty history.
/// </summary>
public static class WelvalixUutHistory
{
    /// <summary>
    /// One shared empty list is handed back for every miss, so misses allocate nothing.
    /// </summary>
    private static readonly List<WelvalixUutPinTest> Empty = new();

    /// <summary>
    /// This pin's recorded tests on this board, in ledger order. Empty when the
    /// <paramref name="pinUid"/> is null/empty or no ledger entry exists for it. Never mutates
    /// <paramref name="uut"/>.
    /// </summary>
    public static IReadOnlyList<WelvalixUutPinTest> For(WelvalixUutFile uut, string pinUid)
    {
        if (uut is null || string.IsNullOrEmpty(pinUid))
            return Empty;
        // A hit returns the live ledger list itself, so tests that RecordTest appends later show
        // through it.
        return uut.Tests.TryGetValue(pinUid, out var List) ? List : Empty;
    }

    /// <summary>
    /// One human-readable line for the UI's history list: local date to the minute
    /// ("yyyy-MM-dd HH:mm"), two spaces, then the uppercase verdict — e.g.
    /// "2025-09-14 09:14  GOOD". An unparseable timestamp's raw text is used as-is. Display only.
    /// </summary>
    public static string Label(WelvalixUutPinTest test)
    {
        // RoundtripKind keeps a trailing Z as UTC so ToLocalTime shifts it; for example, 08:14Z
        // prints as 09:14 on a UTC+1 machine. Parsing uses the current culture.
        var Stamp = DateTime.TryParse(
            test.At, null, DateTimeStyles.RoundtripKind, out var Parsed)
            ? Parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : test.At;
        return Stamp + "  " + test.Verdict.ToUpperInvariant();
    }
}
