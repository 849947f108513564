/*
 * Maps file-navigation actions to an index in a session-file list and to a display label. A
 * negative index stands for live data.
 */
namespace WELVALIX.Core.Session;

public static class SessionFileNavigator {
    public static int Navigate(int count, int currentIndex, FileNavAction action) {
        if (count == 0) return -1;
        // From live data, any action jumps to index 0.
        if (currentIndex < 0) return 0;
        // First goes to the last index and Next moves toward 0, matching a list with the newest
        // file at index 0. With count 5 at index 2, Previous gives 3, and the clamp keeps results
        // within 0..4.
        var target = action switch {
            FileNavAction.First => count - 1,
            FileNavAction.Last => 0,
            FileNavAction.Previous => currentIndex + 1,
            FileNavAction.Next => currentIndex - 1,
            _ => currentIndex,
        };
        return Math.Clamp(target, 0, count - 1);
    }

    public static string FilenameText(int currentIndex, IReadOnlyList<string> files) {
        if (currentIndex < 0) return "...live data...";
        if (files.Count == 0) return "- - -";
        if (currentIndex >= files.Count) return "- - -";
        return files[currentIndex];
    }
}
