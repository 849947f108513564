/*
 * Lists the matching session files in one folder without recursing, sorted so callers can index
 * them newest-first.
 */
namespace WELVALIX.Core.Session;

/// <summary>
/// Cycle-resolution lister: returns all session .jsonl filenames inside a single Configurations
/// preset folder whose name starts with "{instrumentPrefix}_", ordered by name descending so
/// the latest cycle sits at index 0. R3 session-file-display: scope is the preset folder,
/// not the global sessions/ tree.
/// </summary>
public static class SessionFileLister
{
    public static System.Collections.Generic.List<string> List(string directory, string instrumentPrefix)
    {
        if (!System.IO.Directory.Exists(directory))
            return new System.Collections.Generic.List<string>();
        return System.IO.Directory.EnumerateFiles(directory, "*.jsonl", System.IO.SearchOption.TopDirectoryOnly)
            .Select(System.IO.Path.GetFileName)
            .Where(name => name != null && name.StartsWith(instrumentPrefix + "_", System.StringComparison.Ordinal))
            .Select(name => name!)
            .OrderByDescending(name => name, System.StringComparer.Ordinal)
            .ToList();
    }
}
