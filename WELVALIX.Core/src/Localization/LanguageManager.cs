/*
 * Translates UI text by looking up English source strings in a dictionary filled from a two-column
 * CSV file. Load clears the table first, so entries from a previous file never remain. It then
 * splits each non-blank line at its first comma and strips one surrounding quote pair from each
 * side. The indexer returns the key itself on a miss, so before any Load it simply echoes English.
 * GetAvailableLanguages lists basenames that become loadable paths once the folder and ".csv" are
 * added back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WELVALIX.Core.Localization;

/// <summary>
/// UI string translator. Reads two-column CSV language packs
/// (e.g. <c>english.csv</c>, <c>deutsch.csv</c>) and exposes them via an
/// indexer keyed by English source text.
///
/// CSV format (one row per translation):
/// <code>
/// "English text","Translated text"
/// "Run","Ausführen"
/// </code>
/// Each row is split at its first comma; a surrounding pair of double quotes
/// is stripped from each cell. The header row is treated as data.
///
/// Lookups are case-insensitive and fall back to the key when a translation
/// is missing. Call <see cref="Load"/> to swap to a new file.
/// </summary>
public sealed class LanguageManager
{
    /// <summary>Current language name (matches the CSV file's name without the <c>.csv</c> extension).</summary>
    public string CurrentLanguage => _currentLanguage;

    /// <summary>
    /// Translate an English source string. Returns the translation if present,
    /// otherwise falls back to the original string.
    /// </summary>
    public string this[string key] =>
        _strings.TryGetValue(key, out var translated) ? translated : key;

    /// <summary>
    /// Load translations from a CSV file. Sets the language name to the
    /// file's basename without extension.
    /// </summary>
    public void Load(string csvFilePath)
    {
        _strings.Clear();
        // For example, ".../deutsch.csv" sets the name to "deutsch".
        _currentLanguage = Path.GetFileNameWithoutExtension(csvFilePath);

        foreach (var line in File.ReadLines(csvFilePath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Only the first comma splits, so commas later in the line stay in the translation.
            // For example, "Run","Ausführen" gives source Run and translation Ausführen.
            var firstComma = line.IndexOf(',');
            if (firstComma < 0) continue; // malformed row, skip

            var source = Unquote(line[..firstComma].Trim());
            var translated = Unquote(line[(firstComma + 1)..].Trim());
            // Rows with an empty source are dropped. When sources repeat, ignoring case, the later
            // row wins.
            if (string.IsNullOrEmpty(source)) continue;
            // Identity rows like "Run","Run" are stored too.
            _strings[source] = translated;
        }
    }

    /// <summary>
    /// Enumerate language CSV files in a directory; the returned entries are
    /// file <em>basenames</em> (without the <c>.csv</c> extension).
    /// </summary>
    public IReadOnlyCollection<string> GetAvailableLanguages(string languagesDirectory)
    {
        // A missing folder yields an empty collection rather than an exception.
        if (!Directory.Exists(languagesDirectory)) return Array.Empty<string>();
        // Names are sorted with the default string comparer.
        return Directory.GetFiles(languagesDirectory, "*.csv")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => name != null)
            .Select(name => name!)
            .OrderBy(name => name)
            .ToList();
    }

    /// <summary>
    /// Strips a leading-and-trailing quote pair from a cell. Embedded
    /// <c>""</c> sequences are NOT collapsed back to <c>"</c>.
    /// </summary>
    private static string Unquote(string s)
    {
        // One character of quote (s = "\"") is left unchanged, and so is a cell with a quote on
        // only one side.
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"')
            return s[1..^1];
        return s;
    }

    /// <summary>
    /// OrdinalIgnoreCase makes "RUN" find an entry stored as "Run", both in lookups and in
    /// duplicate detection during Load.
    /// </summary>
    private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays "English" until the first Load.
    /// </summary>
    private string _currentLanguage = "English";
}
