/*
 * Converts a ribbon's loosely typed Config dictionary into an immutable record holding a banner
 * flag and a list of per-table settings. FromRibbon is the only public path. It substitutes an
 * empty dictionary for a null Config, reads the flag with ReadBool and reads the table list with
 * ReadTables. ReadTables sends each entry to TableFromDict or TableFromJson, depending on whether
 * the entry arrived as dictionaries or as a JSON array. Both table readers use ParseColumnWidths,
 * so a width string parses the same way whichever carrier held it. Every reader falls back to
 * false, "" or an empty list instead of throwing when a key is missing or has an unexpected shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WELVALIX.Core.Instruments
{
    /// <summary>
    /// Typed config for the <c>rightControlsRibbon-tabstrip</c> template. Built from
    /// a <see cref="RightRibbonDef"/> by the renderer: the xml carries
    /// <c>showHfeSetpoint</c> and a <c>tables</c> list of
    /// <c>{id, title, columns, columnWidths, defaultVisible}</c> maps. The one table
    /// template instantiated N times is this record's per-table shape.
    /// </summary>
    public sealed record KeyTableRibbonConfig
    {
        /// <summary>
        /// Whether the hfe-setpoint banner is rendered above the tab row.
        /// Read from the ribbon's <c>showHfeSetpoint</c> config entry
        /// (<c>PanelXml.ReadPanel</c>'s mirror). The <c>hfe-setpoint-header</c>
        /// template's value row is patched by the name-filtered
        /// <c>system.hfeSetpoint.changed</c> subscription, never
        /// here.
        /// </summary>
        public bool ShowHfeSetpoint { get; init; }

        /// <summary>
        /// One entry per key-table tab, in ribbon order
        /// (<c>keyA</c>-then-<c>keyB</c>, or just <c>keyA</c>):
        /// <c>id</c> '<c>keyA</c>'/'<c>keyB</c>' binds the
        /// <c>KEY:&lt;letter&gt;</c> model; <c>defaultVisible</c>
        /// is first-show-only content, never a live gate.
        /// </summary>
        public IReadOnlyList<KeyTableConfig> Tables { get; init; } = Array.Empty<KeyTableConfig>();

        /// <summary>
        /// Builds the typed config from a ribbon definition — the renderer's
        /// single entry point. Reads <c>ribbon.Config</c>’s
        /// <c>showHfeSetpoint</c> and <c>tables</c> entries (the renderer
        /// duck-types the same keys in <c>PaintRightRibbon</c> today — this is
        /// their typed twin) without mutating the ribbon. Missing/malformed
        /// entries leave the defaults (false / empty) — a synthesised
        /// orientation-test ribbon with no <c>Config</c> simply renders no
        /// tabs, as before.
        /// </summary>
        public static KeyTableRibbonConfig FromRibbon(RightRibbonDef ribbon)
        {
            // The empty-dictionary substitute lets the readers below assume a non-null map, so a
            // ribbon with no Config yields ShowHfeSetpoint false and no tables.
            var cfg = ribbon.Config ?? new Dictionary<string, object>();
            return new KeyTableRibbonConfig
            {
                ShowHfeSetpoint = ReadBool(cfg, "showHfeSetpoint"),
                Tables = ReadTables(cfg),
            };
        }

        // The sidecar's <c>tables</c> entry is a list of per-table maps (either
        // a Dictionary list or a round-tripped JsonElement array — the same two
        // carriers the renderer's duck-typed cast tolerates).
        private static IReadOnlyList<KeyTableConfig> ReadTables(Dictionary<string, object> cfg)
        {
            // A missing key, a null value and a value of any shape other than the two tested below
            // all end in the same empty list.
            if (!cfg.TryGetValue("tables", out var v) || v is null)
                return Array.Empty<KeyTableConfig>();
            // Matches any sequence of Dictionary<string, object>, such as a List of them. Each map
            // becomes one table in its original order, and ToList materialises the result so later
            // enumeration does not re-run the readers.
            if (v is IEnumerable<Dictionary<string, object>> list)
                return list.Select(TableFromDict).ToList();
            // A JsonElement that is not an array, such as an object, falls through to the empty
            // result rather than throwing.
            if (v is JsonElement el && el.ValueKind == JsonValueKind.Array)
                return el.EnumerateArray().Select(TableFromJson).ToList();
            return Array.Empty<KeyTableConfig>();
        }

        /// <summary>
        /// Strings come through ReadString, so a non-string value becomes its ToString text;
        /// columnWidths is likewise read as text and handed to the shared parser.
        /// </summary>
        private static KeyTableConfig TableFromDict(Dictionary<string, object> dict) => new()
        {
            Id = ReadString(dict, "id"),
            Title = ReadString(dict, "title"),
            Columns = ReadStringList(dict, "columns"),
            ColumnWidths = ParseColumnWidths(ReadString(dict, "columnWidths")),
            DefaultVisible = ReadBool(dict, "defaultVisible"),
        };

        /// <summary>
        /// The id, title, columnWidths and each columns item must be JSON strings or null, because
        /// GetString throws InvalidOperationException for any other kind, such as a number. The
        /// defaultVisible entry counts only when it is the JSON literal true; the string "true"
        /// reads as false on this path.
        /// </summary>
        private static KeyTableConfig TableFromJson(JsonElement element) => new()
        {
            Id = element.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            Title = element.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
            Columns = element.TryGetProperty("columns", out var cols) && cols.ValueKind == JsonValueKind.Array
                ? cols.EnumerateArray().Select(e => e.GetString() ?? "").ToList()
                : Array.Empty<string>(),
            ColumnWidths = element.TryGetProperty("columnWidths", out var w)
                ? ParseColumnWidths(w.GetString() ?? "")
                : Array.Empty<int>(),
            DefaultVisible = element.TryGetProperty("defaultVisible", out var dv)
                && dv.ValueKind == JsonValueKind.True,
        };

        /// <summary>
        /// The shared comma-separated-int colWidth parser (the
        /// single implementation both the ribbon reader and the per-section
        /// header factory use). Each segment is
        /// <c>int.TryParse</c>'d; the first segment that does not parse returns
        /// an empty array (equal-column fallback); an empty/whitespace input
        /// likewise returns empty. Pure parsing — the zero sentinel is applied
        /// at render, never by this reader.
        /// </summary>
        private static IReadOnlyList<int> ParseColumnWidths(string csv)
        {
            // Null, empty and whitespace-only input all yield no widths.
            if (string.IsNullOrWhiteSpace(csv))
                return Array.Empty<int>();
            var widths = new List<int>();
            // Example: "40, 60,100" gives [40, 60, 100]. With "40,,60" the empty middle segment
            // fails and the whole result is empty, discarding the 40 already parsed. Zero and
            // negative numbers pass through unchanged.
            foreach (var seg in csv.Split(','))
            {
                // Trimming lets spaces sit on either side of each comma.
                if (!int.TryParse(seg.Trim(), out var w))
                    return Array.Empty<int>();  // first failure → equal-column fallback
                widths.Add(w);
            }
            return widths;
        }

        /// <summary>Reads a string-valued config entry; missing → "". Tolerates a
        /// JsonElement round-trip.</summary>
        private static string ReadString(Dictionary<string, object> dict, string key)
            => dict.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

        /// <summary>Reads a bool config entry; tolerates a JsonElement round-trip
        /// (true/false) and a string-form bool. Missing or unparseable → false.</summary>
        private static bool ReadBool(Dictionary<string, object> dict, string key)
        {
            if (!dict.TryGetValue(key, out var v) || v is null) return false;
            if (v is bool b) return b;
            // A JsonElement counts as true only for the JSON literal true; a JSON string "true"
            // reads as false here.
            if (v is JsonElement el) return el.ValueKind == JsonValueKind.True;
            // Any other value is judged by its text, so the string "True" or "true" gives true,
            // while "yes", "1" or "false" give false.
            return bool.TryParse(v.ToString(), out var parsed) && parsed;
        }

        /// <summary>Reads a string-list config entry; tolerates a List&lt;string&gt;
        /// or a JsonElement array round-trip. Missing or unparseable → empty.</summary>
        private static IReadOnlyList<string> ReadStringList(Dictionary<string, object> dict, string key)
        {
            if (!dict.TryGetValue(key, out var v) || v is null) return Array.Empty<string>();
            // Any IEnumerable<string>, such as a string array, is copied. A lone string is an
            // IEnumerable<char>, not of strings, so it falls through to the empty result.
            if (v is IEnumerable<string> list) return list.ToList();
            if (v is JsonElement el && el.ValueKind == JsonValueKind.Array)
                return el.EnumerateArray().Select(e => e.GetString() ?? "").ToList();
            return Array.Empty<string>();
        }
    }
}
