/*
 * Moves experiment JSON files from the old settings folder under a repository root to the
 * top-level experiments folder. MoveLegacyToCanonical creates the target folder, moves each
 * top-level .json file that has no same-named file there, and counts only the moves that succeed.
 */
using System.IO;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// One-time relocation of experiments from the old <c>settings/experiments/</c> to the user-content
/// <c>experiments/</c> directory (so a bare git pull does not wipe them). Idempotent: a second run finds
/// nothing in the legacy directory and does nothing. Never overwrites an existing canonical file.
/// Design: docs/plans/2026-06-09-user-content-data-pathway-design.md.
/// </summary>
public static class ExperimentLocationMigration
{
    public const string LegacyRelativeDir = "settings/experiments";
    public const string CanonicalRelativeDir = "experiments";

    /// <summary>Moves <c>*.json</c> from <c>{repoRoot}/settings/experiments/</c> to
    /// <c>{repoRoot}/experiments/</c>, skipping any name that already exists canonically.
    /// Returns the number of files moved; a missing or empty legacy directory moves zero.</summary>
    public static int MoveLegacyToCanonical(string repoRoot)
    {
        if (string.IsNullOrEmpty(repoRoot)) return 0;
        var legacyDir = Path.Combine(repoRoot, LegacyRelativeDir);
        var canonicalDir = Path.Combine(repoRoot, CanonicalRelativeDir);
        // Returns before creating the target folder, so a root without the old folder is left
        // untouched.
        if (!Directory.Exists(legacyDir)) return 0;

        Directory.CreateDirectory(canonicalDir);
        int moved = 0;
        foreach (var src in Directory.GetFiles(legacyDir, "*.json"))
        {
            var fileName = Path.GetFileName(src);
            var dst = Path.Combine(canonicalDir, fileName);
            // On a name clash the old file stays in the legacy folder and is skipped again on
            // every later run.
            if (File.Exists(dst)) continue; // never overwrite a canonical experiment
            // Any exception from a move is swallowed for that file alone, so one failure neither
            // stops the loop nor raises the count.
            try
            {
                File.Move(src, dst);
                moved++;
            }
            catch
            {
                // Best-effort migration: a locked or unreadable file is left in place; the user
                // can retry.
            }
        }
        return moved;
    }
}
