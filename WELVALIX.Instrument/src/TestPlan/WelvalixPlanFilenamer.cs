/*
 * Builds a suggested save path by adding "_WELVALIX" to the source file's stem, keeping its directory
 * and extension.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Pure "suggest a saved-file name" logic. No dialog here; this is the name logic only,
/// so it's testable.
/// </summary>
public static class WelvalixPlanFilenamer
{
    private const string WelvalixSuffix = "_WELVALIX";

    /// <summary>
    /// Suggested "Save As" filename for the source file <paramref name="sourcePath"/>: appends
    /// <c>_WELVALIX</c> to the file name unless it already ends in it, keeping its directory and
    /// extension — "BoardFile.ept" → "BoardFile_WELVALIX.ept"; "BoardFile_WELVALIX.ept" stays as is.
    /// </summary>
    public static string SuggestWelvalixJsonName(string sourcePath)
    {
        string dir = Path.GetDirectoryName(sourcePath) ?? "";
        string stem = Path.GetFileNameWithoutExtension(sourcePath);
        string ext = Path.GetExtension(sourcePath);
        // The check is ordinal and case-sensitive, so "board_welvalix.ept" becomes "board_welvalix_WELVALIX.ept".
        // Only the last extension counts, so "plan.welvalix.ept" becomes "plan.welvalix_WELVALIX.ept".
        if (!stem.EndsWith(WelvalixSuffix, StringComparison.Ordinal)) stem += WelvalixSuffix;
        return Path.Combine(dir, stem + ext);
    }
}
