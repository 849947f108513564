/*
 * Builds a most-recent-first path list. The new path goes at the front, earlier entries equal to
 * it ignoring case are dropped, and copying stops once maxCount entries are reached.
 */
namespace WELVALIX.Core.UI;

public static class RecentExperimentTracker
{
    public static IReadOnlyList<string> Push(
        IReadOnlyList<string>? existing, string path, int maxCount)
    {
        var items = existing ?? new List<string>();
        // An empty path returns the incoming list as is, or a fresh empty list when that was null.
        if (string.IsNullOrEmpty(path))
            return items;

        var result = new List<string>(items.Count + 1) { path };
        foreach (var item in items)
        {
            if (!string.Equals(item, path, StringComparison.OrdinalIgnoreCase))
            {
                result.Add(item);
                if (result.Count >= maxCount)
                    break;
            }
        }
        return result;
    }
}
