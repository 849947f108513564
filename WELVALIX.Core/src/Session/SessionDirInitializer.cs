/*
 * Resolves and creates the folders for session files and per-experiment result files. They sit
 * under a given settings or root directory, or under the process's current directory when that
 * argument is null. SafeExperimentName turns an experiment file path into the folder name that
 * EnsureExperimentResultsDir uses.
 */
namespace WELVALIX.Core.Session;

public static class SessionDirInitializer
{
    public static string EnsureSessionDir(string? settingsDir)
    {
        var primary = settingsDir != null
            ? System.IO.Path.Combine(settingsDir, "sessions")
            : "sessions";
        if (System.IO.Directory.Exists(primary))
            return primary;
        // CreateDirectory also builds any missing parent folders, so a settingsDir that does not
        // exist yet still works.
        System.IO.Directory.CreateDirectory(primary);
        return primary;
    }

    public static string EnsureExperimentResultsDir(string? rootDir, string experimentPath)
    {
        var name = SafeExperimentName(experimentPath);
        var primary = rootDir != null
            ? System.IO.Path.Combine(rootDir, "results", name)
            : System.IO.Path.Combine("results", name);
        if (System.IO.Directory.Exists(primary))
            return primary;
        System.IO.Directory.CreateDirectory(primary);
        return primary;
    }

    public static string SafeExperimentName(string? experimentPath)
    {
        if (string.IsNullOrWhiteSpace(experimentPath))
            return "_unsaved";
        // Example: "C:\runs\salt.exp" gives "salt". A path ending in a separator gives an empty
        // name and falls back to "_unsaved".
        var bare = System.IO.Path.GetFileNameWithoutExtension(experimentPath);
        if (string.IsNullOrWhiteSpace(bare))
            return "_unsaved";
        foreach (var ch in System.IO.Path.GetInvalidFileNameChars())
            bare = bare.Replace(ch, '_');
        return bare;
    }
}
