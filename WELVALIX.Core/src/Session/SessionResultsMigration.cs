/*
 * Moves system_*.jsonl files out of a flat sessions folder into results subfolders chosen by
 * SessionFileClassifier from each file's opening lines. It returns the number of files actually
 * moved.
 */
namespace WELVALIX.Core.Session;

/// <summary>
/// One-shot migration helper for the legacy sessions/ → results/ move.
///
/// Walks the legacy global sessions/ folder, peeks each system_*.jsonl file's header for
/// the unique instrumentType set, and moves files into results/{folder}/ where folder is
/// derived from SessionFileClassifier (single type → {T}_default; multi / none → _unsorted).
///
/// Caller is responsible for one-shot guard (e.g. settings.json flag) so subsequent boots
/// are a no-op even if the source folder still exists.
/// </summary>
public static class SessionResultsMigration {
    public static int Migrate(string globalSessionsDir, string resultsRoot, int maxLinesPerFile = 200) {
        if (!System.IO.Directory.Exists(globalSessionsDir)) return 0;
        int moved = 0;
        foreach (var path in System.IO.Directory.EnumerateFiles(globalSessionsDir, "system_*.jsonl", System.IO.SearchOption.TopDirectoryOnly)) {
            try {
                // ReadFirstLines is lazy and is fully enumerated inside InstrumentTypesIn. The
                // file reader is therefore closed before File.Move runs on the same file.
                var heads = ReadFirstLines(path, maxLinesPerFile);
                var types = SessionFileClassifier.InstrumentTypesIn(heads);
                var folder = SessionFileClassifier.TargetFolder(types);
                var destDir = System.IO.Path.Combine(resultsRoot, folder);
                System.IO.Directory.CreateDirectory(destDir);
                var dest = System.IO.Path.Combine(destDir, System.IO.Path.GetFileName(path));
                // A file whose target name already exists stays in the source folder and is not
                // counted.
                if (System.IO.File.Exists(dest))
                    continue; // idempotent: never overwrite an existing target
                // A failure while reading, creating the folder or moving leaves that file in
                // place, and the loop goes on with the next file.
                System.IO.File.Move(path, dest);
                moved++;
            } catch {
                // one bad file shouldn't kill the rest
            }
        }
        return moved;
    }

    private static System.Collections.Generic.IEnumerable<string> ReadFirstLines(string path, int max) {
        int n = 0;
        foreach (var line in System.IO.File.ReadLines(path)) {
            if (n++ >= max) yield break;
            yield return line;
        }
    }
}
