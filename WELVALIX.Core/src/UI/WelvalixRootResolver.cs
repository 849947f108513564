/*
 * Locates the application's root folder from a starting directory. FindRoot first walks upward
 * looking for a folder that holds three marker files, then accepts the start directory itself if
 * it has settings and instruments subfolders, and otherwise returns null. AssertNoStrayAppSettings
 * is a separate guard: it looks three levels up from the start and aborts with an exception when a
 * settings folder exists there. Both work only from the path they are given and the current
 * filesystem.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Shared resolver for the WELVALIX repo/install root path. A fix
/// extracted this from MainWindow.ResolveRoot so LogBrowserWindow,
/// AlarmLog.GetLogDirectory, and FolderBrowse.CurrentMode can all agree on
/// the same root. Before that, those three helpers either used a
/// single hardcoded <c>..\..\..\..</c> (step-8 fallback) or missed the
/// <c>..\..\..</c> step entirely — that's the split-storage root cause.
///
/// Resolver rules (same as ResolveRoot):
///   1. Walk up 10 ancestors looking for all three repo markers
///      (settings/system_settings.json + CLAUDE.md + BUGS.md).
///   2. Fall back to install layout if the base directory itself contains
///      both settings/ and instruments/.
///   3. Return null if neither resolves.
/// </summary>
public static class WelvalixRootResolver
{
    /// <summary>
    /// Maximum ancestor depth walked from AppContext.BaseDirectory before
    /// declaring the repo root unreachable. Wide enough to cover source-tree
    /// install (bin/netX/win-x64/) and packaged install (install/).
    /// </summary>
    public const int MaxAncestorDepth = 10;

    /// <summary>
    /// Walks ancestors to find the repo / install root.
    /// Returns null when neither the repo-marker triple
    /// (settings/system_settings.json + CLAUDE.md + BUGS.md) within
    /// <see cref="MaxAncestorDepth"/> ancestors nor the install-layout
    /// canary (settings/ + instruments/) in the base directory resolves.
    /// </summary>
    public static string? FindRoot(string baseDir)
    {
        // Step 0 checks baseDir itself, so the loop examines baseDir and up to nine parents, ten
        // folders in all; it ends early when Parent returns null at the drive root.
        var dir = new DirectoryInfo(baseDir);
        for (int step = 0; step < MaxAncestorDepth && dir != null; dir = dir.Parent, step++)
        {
            // The closest folder with all three markers wins, so a nearer match shadows any
            // farther one.
            if (HasAllMarkers(dir.FullName))
                return dir.FullName;
        }
        // The install-layout check runs only after the whole upward walk fails, and only on
        // baseDir, never on its parents.
        if (HasInstallLayout(baseDir))
            return new DirectoryInfo(baseDir).FullName;
        return null;
    }

    /// <summary>
    /// All three files must exist; a folder holding just the settings file is not a match.
    /// </summary>
    private static bool HasAllMarkers(string root)
        => File.Exists(Path.Combine(root, "settings", "system_settings.json"))
        && File.Exists(Path.Combine(root, "CLAUDE.md"))
        && File.Exists(Path.Combine(root, "BUGS.md"));

    /// <summary>
    /// Only the existence of the two directories is tested; their contents are not examined.
    /// </summary>
    private static bool HasInstallLayout(string root)
        => Directory.Exists(Path.Combine(root, "settings"))
        && Directory.Exists(Path.Combine(root, "instruments"));

    /// <summary>
    /// Walks 3 parents up from <c>baseDir</c>
    /// (matching the <c>..\..\..</c> resolution used by
    /// <c>FolderBrowse.CurrentMode</c>) and throws if a stray
    /// <c>settings/</c> directory exists there.
    ///
    /// Context: an incident log showed that WELVALIX.App.exe was
    /// successfully stamped 17:52:19 into <c>bin\Debug</c> / <c>bin\Release</c>,
    /// but the user was launching <c>src\WELVALIX.App\bin\Debug</c> /
    /// <c>src\WELVALIX.App\bin\Release</c> — a WPF artifact from intermediate
    /// history (predates current source; the executable no longer exists).
    /// Both directories were cleaned. This armour prevents future occurrences:
    /// any process bootstrapping the app calls this method first, and a stray
    /// <c>settings/</c> directory in <c>src\WELVALIX.App\</c> causes an immediate
    /// fail-fast with an explanation.
    /// </summary>
    public static void AssertNoStrayAppSettings(string baseDir)
    {
        var dir = new DirectoryInfo(baseDir);
        // The body is empty because the header itself moves dir up one parent per pass, three
        // times; for example, ...\WELVALIX.App\bin\Debug\net8.0 ends at ...\WELVALIX.App.
        for (int i = 0; i < 3 && dir != null; i++, dir = dir.Parent) { }
        // Fewer than three ancestors leaves nothing to inspect, so the check passes without
        // throwing.
        if (dir is null) return;
        var straySettings = Path.Combine(dir.FullName, "settings");
        if (Directory.Exists(straySettings))
        {
            // Throwing stops whatever startup called this, and the message carries the full path
            // of the offending folder so it can be located and removed.
            throw new InvalidOperationException(
                "Stray 'settings/' detected at: " + straySettings + Environment.NewLine +
                "This is the FindEpicRoot stray-dir landmine described in " +
                "history_postmortem_2026-05-17_FindEpicRoot_StrayDir.md (case 2, 2026-05-19). " +
                "The WELVALIX.App source folder must never contain a settings directory — " +
                "delete it manually before re-launching:" + Environment.NewLine +
                "  rm -rf \"" + straySettings + "\"");
        }
    }
}
