/*
 * Chooses the first listed recording whose name differs from the live session's file name, or
 * returns -1 if there is none.
 */
namespace WELVALIX.Core.Session;

public static class RecentNonLivePicker
{
    // Picks the first entry in `files` that is not the basename of
    // `livePathOrName`. Pass null for `livePathOrName` when no live session
    // is currently running — the first file is returned as-is. Returns -1
    // if no candidate exists.
    public static int Pick(IReadOnlyList<string> files, string? livePathOrName)
    {
        if (files.Count == 0) return -1;
        // Only the basename of the live path is compared, using exact ordinal string equality. The
        // entries in files must therefore be bare names. For example, a live path "logs\a.jsonl"
        // with files ["a.jsonl","b.jsonl"] returns 1.
        string? livePath = livePathOrName is null ? null : Path.GetFileName(livePathOrName);
        for (int i = 0; i < files.Count; i++)
        {
            // When livePath is null, every entry differs from it, so index 0 is returned.
            if (files[i] != livePath) return i;
        }
        return -1;
    }
}
