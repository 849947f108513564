/*
 * Builds export filenames by joining a non-blank prefix, an optional title and an optional type
 * with underscores, then adding a zero-padded counter and the extension. Each text part goes
 * through Sanitise, which replaces spaces and the characters that Path.GetInvalidFileNameChars
 * reports for the current operating system.
 */
namespace WELVALIX.Core.UI;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Shared filename builder for graph/data export dialogs.
/// </summary>
public static class ExportFilenameBuilder
{
    public static string Build(
        string prefix, string title, bool includeTitle,
        string type, bool includeType,
        int counter, string extension)
    {
        var parts = new List<string>();

        if (!string.IsNullOrWhiteSpace(prefix))
            parts.Add(Sanitise(prefix));

        if (includeTitle && !string.IsNullOrWhiteSpace(title))
            parts.Add(Sanitise(title));

        if (includeType && !string.IsNullOrWhiteSpace(type))
            parts.Add(Sanitise(type));

        string counterStr = counter.ToString("D5");

        // Example: prefix "Run A", title off, type "IV", counter 7 and extension ".csv" give
        // "Run_A_IV_00007.csv", and with no parts the result is "00007.csv". The extension is
        // appended as given, so it must carry its own dot.
        return parts.Count > 0
            ? string.Join("_", parts) + "_" + counterStr + extension
            : counterStr + extension;
    }

    private static string Sanitise(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(s.Length);

        foreach (char c in s)
        {
            sb.Append(
                c == ' ' ? '_' :
                Array.IndexOf(invalid, c) >= 0 ? '_' :
                c);
        }

        return sb.ToString();
    }
}
