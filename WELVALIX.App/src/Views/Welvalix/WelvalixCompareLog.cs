/*
 * Stores each compare snapshot as a PNG named by its UTC second in a basic folder under the
 * resolved root, and lists those files back newest-first by parsing the time from each name. Save
 * and List both resolve the folder again through Dir, and Save raises Changed after every attempt
 * so listeners re-read the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>Persisted compare history: each compare press saves a native-size PNG into
    /// <c>basic/</c> under the discovered root, stamped in UTC, and lists them newest-first. The
    /// list is the history view's truth; it cannot change without a save, so the history re-reads
    /// it on the Changed signal instead of polling the directory.</summary>
    public static class WelvalixCompareLog
    {
        /// <summary>
        /// Hyphens replace colons in the time so the stamp is valid in a file name; List parses
        /// with the same format, so the two must change together.
        /// </summary>
        private const string StampFormat = "yyyy-MM-dd'T'HH-mm-ss'Z'";

        /// <summary>A compare was saved — the history view re-reads the list.</summary>
        public static event Action? Changed;

        public static void Save(byte[] png, DateTime utcNow)
        {
            var dir = Dir();
            if (dir != null)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    var name = "compare_" + utcNow.ToString(StampFormat, CultureInfo.InvariantCulture) + ".png";
                    File.WriteAllBytes(Path.Combine(dir, name), png);
                }
                catch { /* best-effort persistence */ }
            }
            // Raised even when there is no root or the write failed, so listeners re-read whatever
            // is on disk.
            Changed?.Invoke();
        }

        /// <summary>Saved compares newest-first as (path, UTC). Empty without a root or directory.</summary>
        public static IReadOnlyList<Entry> List()
        {
            var dir = Dir();
            if (dir == null || !Directory.Exists(dir)) { return Array.Empty<Entry>(); }
            var list = new List<Entry>();
            try
            {
                foreach (var file in Directory.GetFiles(dir, "compare_*.png"))
                {
                    var stem = Path.GetFileNameWithoutExtension(file);
                    int start = "compare_".Length;
                    var stamp = stem[start..]; // after the prefix, parse exactly one stamp
                    // Names with extra text after the stamp fail the exact parse and are left out;
                    // the styles make the result a UTC DateTime.
                    if (DateTime.TryParseExact(stamp, StampFormat, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
                    {
                        list.Add(new Entry(file, utc));
                    }
                }
            }
            catch { /* unreadable entries are skipped */ }
            // Sorted on the parsed time, not on the file name, so the order does not depend on how
            // the directory lists the files.
            return list.OrderByDescending(e => e.Utc).ToList();
        }

        private static string? Dir()
        {
            var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            return root == null ? null : Path.Combine(root, "basic");
        }

        public sealed record Entry(string Path, DateTime Utc);
    }
}
