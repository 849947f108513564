/*
 * Recovers the Graph Info note from an exported CSV. The header line is split to find the column
 * named GraphInfo or Graph Info, the second line is split the same way, and that field's newline
 * symbols are turned back into line breaks. SplitCsvLine is the field splitter that both steps
 * share.
 */
using System.Collections.Generic;
using System.Text;

namespace WELVALIX.Core.UI;

/// <summary>
/// Reads the user-authored Graph Info note from an exported recording CSV.
///
/// The note is stored in a "GraphInfo" column with newlines written as the Unicode U+2424
/// SYMBOL FOR NEWLINE so it fits on a single CSV line; this reader maps them back.
/// </summary>
public static class CsvGraphInfoReader
{
    /// <summary>
    /// Extracts the note from CSV <paramref name="lines"/>, returning an empty string when there is no
    /// GraphInfo column or the data row does not carry one.
    ///
    /// The column is located by its *header* text rather than fixed to the last column. RFC-4180
    /// quoting is honoured for both the header and the data row, because a GraphInfo value containing
    /// a comma (e.g. "B0025,001") is quoted and would otherwise be mis-split.
    /// </summary>
    public static string Read(IReadOnlyList<string>? lines)
    {
        // Only the header and the first data row are read; any later rows are ignored.
        if (lines is null || lines.Count < 2) return "";

        var header = SplitCsvLine(lines[0]);
        int column = -1;
        for (int i = 0; i < header.Count; i++)
        {
            // Header names are trimmed and compared case-insensitively, and the first match wins
            // if both spellings appear.
            var name = header[i].Trim();
            if (name.Equals("GraphInfo", System.StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Graph Info", System.StringComparison.OrdinalIgnoreCase))
            {
                column = i;
                break;
            }
        }
        if (column < 0) return "";

        var row = SplitCsvLine(lines[1]);
        // A data row with fewer fields than the header gives an empty note instead of throwing.
        if (column >= row.Count) return "";

        return row[column].Replace('\u2424', '\n');
    }

    /// <summary>
    /// Splits one CSV line, honouring RFC-4180 double-quoting (a delimiter inside quotes is kept, and a
    /// doubled quote inside a quoted field is a literal quote).
    /// </summary>
    internal static List<string> SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote becomes one literal quote and the loop skips the second
                    // character, so "a""b" reads as a"b.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"'); // escaped quote
                        i++;
                    }
                    else
                    {
                        inQuotes = false; // closing quote
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else if (c == ',')
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else if (c == '"' && current.Length == 0)
            {
                inQuotes = true; // quoting only opens at the start of a field
            }
            else
            {
                current.Append(c);
            }
        }

        // The last field is added after the loop, so an empty line gives one empty field and a
        // trailing comma gives a final empty field.
        fields.Add(current.ToString());
        return fields;
    }
}
