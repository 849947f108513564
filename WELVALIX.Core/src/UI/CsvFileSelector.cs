/*
 * Picks one file from a list by parsing the digits at the start of each file name and keeping the
 * index of the largest number.
 */
using System.Collections.Generic;
using System.IO;

namespace WELVALIX.Core.UI;

/// <summary>
/// Picks the recording to export from a folder listing: the file whose name starts with the
/// numerically greatest run of digits is taken as the most recent capture, since file order from
/// the filesystem is otherwise arbitrary.
/// </summary>
public static class CsvFileSelector
{
    /// <summary>
    /// Returns the index of the file whose name carries the highest leading-digit number, or -1 for an
    /// empty set. Files with no leading digits count as 0; a tie keeps the earliest
    /// (first-encountered) index, so the result is always deterministic.
    /// </summary>
    public static int IndexOfHighestNumbered(IReadOnlyList<string> files)
    {
        int best = -1;
        // Starting below every possible value makes the first file win even when no name has
        // digits (value 0), so a non-empty list never returns -1.
        long bestValue = long.MinValue;

        for (int i = 0; i < files.Count; i++)
        {
            // Only the file name is scanned, so digits in folder names are ignored.
            long value = LeadingDigits(Path.GetFileName(files[i]));
            if (value > bestValue)
            {
                bestValue = value;
                best = i;
            }
        }

        return best;
    }

    /// <summary>The numeric value of the leading run of ASCII digits in <paramref name="name"/>, or 0
    /// when there are none.</summary>
    private static long LeadingDigits(string name)
    {
        long value = 0;
        bool any = false;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Stops at the first non-digit, so "00042_run.csv" gives 42 and "run42.csv" gives 0.
            if (c < '0' || c > '9') break;
            value = value * 10 + (c - '0');
            any = true;
        }
        return any ? value : 0;
    }
}
