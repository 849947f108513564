/*
 * Builds numbered graph titles and stamps a title into the GraphTitle column of every data row of
 * an existing CSV file, rewriting the file in place.
 */
namespace WELVALIX.Core.UI;

using System.Collections.Generic;
using System.IO;

/// <summary>
/// Static helpers for graph title generation and CSV injection.
/// </summary>
public static class GraphTitleHelper
{
    /// <summary>
    /// Builds the CSV GraphTitle value from config + counter.
    /// <para>
    /// Format: [prefix] [graphType] [counter-5]
    /// which formats as e.g. "Param 00001".
    /// Empty prefix omits the prefix token.
    /// </para>
    /// </summary>
    public static string BuildCsvTitleName(string? prefix, string graphType, int counter)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(prefix))
            parts.Add(prefix!);
        if (!string.IsNullOrWhiteSpace(graphType))
            parts.Add(graphType);
        // The counter always appears, zero-padded to five digits, and the prefix is used
        // untrimmed. Example: prefix "Lab", type "Param" and counter 1 give "Lab Param 00001".
        parts.Add(counter.ToString("D5"));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Writes <paramref name="title"/> as the GraphTitle column in <paramref name="csvPath"/>.
    /// Silently swallows no-GraphTitle-column, no-data-rows, and IO failures.
    /// </summary>
    public static void WriteTitleToCsvFile(string csvPath, string title)
    {
        try
        {
            if (!File.Exists(csvPath))
                return;

            var lines = File.ReadAllLines(csvPath);
            // A missing file or a header-only file is left untouched.
            if (lines.Length < 2)
                return;

            var headerColumns = SplitCsvLine(lines[0]);
            // The column is found by exact, case-sensitive match on a header cell, so a header
            // spelled differently or padded with spaces counts as absent.
            int titleColIdx = System.Array.IndexOf(headerColumns, "GraphTitle");
            if (titleColIdx < 0)
                return; // no GraphTitle column

            for (int i = 1; i < lines.Length; i++)
            {
                var parts = SplitCsvLine(lines[i]);
                // Rows with fewer cells than the column index keep their content. Every other row
                // gets the same title, replacing any earlier value.
                if (titleColIdx < parts.Length)
                {
                    parts[titleColIdx] = title.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                        ? "\"" + title.Replace("\"", "\"\"") + "\""
                        : title;
                    lines[i] = string.Join(",", parts);
                }
            }

            // The file is rewritten only after every row is updated in memory. Any exception from
            // reading or writing is caught below, and the call just returns.
            File.WriteAllLines(csvPath, lines);
        }
        catch
        {
            // Non-fatal: failures are silently swallowed.
        }
    }

    /// <summary>
    /// Splits a CSV line on commas outside quoted cells, keeping each cell's raw text.
    /// </summary>
    private static string[] SplitCsvLine(string line)
    {
        var cells = new List<string>();
        int start = 0;
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
                inQuotes = !inQuotes;
            else if (line[i] == ',' && !inQuotes)
            {
                cells.Add(line.Substring(start, i - start));
                start = i + 1;
            }
        }
        cells.Add(line.Substring(start));
        return cells.ToArray();
    }
}
