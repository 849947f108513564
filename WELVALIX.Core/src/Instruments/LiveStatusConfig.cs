/*
 * Produces an immutable description of a live-status grid from a section definition. The title and
 * banner colour are copied straight from the section, and the rows come from the "fields" entry of
 * the section Config. ReadFields accepts that entry either as a sequence of dictionaries or as a
 * JSON array. It turns each item into a LiveStatusField through FieldFromDict or FieldFromJson,
 * keeping the source order. Missing label and source keys become empty strings, while format falls
 * back to "auto".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace WELVALIX.Core.Instruments
{
    // ---------------------------------------------------------------------------
    // Typed config records for the librarised UI templates.
    // Each record carries exactly the placeholders its embedded
    // template declares — no more, no less. They are pure
    // data carriers with a static FromSection/FromRibbon reader; the renderer
    // binds the .text files, never these classes.
    // ---------------------------------------------------------------------------

    /// <summary>
    /// One row of a live-status section: a label cell plus a value cell bound to
    /// a target-state source (model-lib.md §16.3). <c>format</c> is an optional
    /// display-format hint ("auto" default — no rounding at this layer; a future
    /// round-half-away-then-truncate matrix, model-lib.md §9.14, would key off it
    /// without touching the grid geometry).
    /// </summary>
    /// <param name="Label">Fixed left-cell text.</param>
    /// <param name="Source">Dot-path into TargetState ("engine.state",
    /// "engine.monitor.rotationRPM", …) — the renderer binds via
    /// TargetState.GetValue and drives a single Signal compound whose value is
    /// the right-cell text (retrigger model, model-lib.md §4.5a).</param>
    /// <param name="Format">Display-format hint; "auto" render path. Optional —
    /// omitted in the sidecar means "auto".</param>
    public sealed record LiveStatusField(string Label, string Source, string Format = "auto");

    /// <summary>
    /// Typed config for the <c>liveStatus</c> template:
    /// an N-row label/value grid with an optional level-driven
    /// banner. Built from a <see cref="TileDef"/> by the renderer — the typed
    /// twin of
    /// <c>PanelXml.ReadSectionConfig</c>’s <c>fields</c> list.
    /// </summary>
    public sealed record LiveStatusConfig
    {
        /// <summary>Banner text above the grid (e.g. "ENGINE MONITOR") — empty =
        /// no banner row. The template renders a banner element only when
        /// <c>BannerColour</c> is non-empty; the text is the same row in plain
        /// text-not-a-colour form.</summary>
        public string Title { get; init; } = "";

        /// <summary>WELVALIX banner name ("banner/normal"…) from the renderer's named
        /// colour table; empty = no banner row (colour omitted like every
        /// banner). Set when <c>banner.*</c> is the only
        /// live-status template parameter the .welvalix overrides.</summary>
        public string BannerColour { get; init; } = "";

        /// <summary>Ordered fields, top-to-bottom in the grid.</summary>
        public IReadOnlyList<LiveStatusField> Fields { get; init; } = Array.Empty<LiveStatusField>();

        /// <summary>
        /// Builds the typed config from a section definition — the renderer's
        /// single entry point. Reads
        /// <c>section.Config["fields"]</c>’s list of per-row maps plus the
        /// section title/banner. Missing/malformed entries leave the defaults
        /// (empty).
        /// </summary>
        public static LiveStatusConfig FromSection(TileDef section)
        {
            var fields = ReadFields(section.Config);
            // Title is taken verbatim, and a null BannerColour is turned into "" so consumers need
            // only test for emptiness.
            return new LiveStatusConfig
            {
                Title = section.Title,
                BannerColour = section.BannerColour ?? "",
                Fields = fields,
            };
        }

        // The sidecar's "fields" entry is a list of {label, source, format}
        // maps — tolerant of the round-tripped JsonElement shape the renderer's
        // PanelXml serialiser produces (the same two-carrier tolerance
        // KeyTableRibbonConfig.cs applies to its "tables" entry).
        private static IReadOnlyList<LiveStatusField> ReadFields(Dictionary<string, object> cfg)
        {
            // An absent key, a null value or a value of any other shape all give an empty row
            // list.
            if (!cfg.TryGetValue("fields", out var v) || v is null)
                return Array.Empty<LiveStatusField>();
            // Each dictionary becomes one row in enumeration order; duplicate rows are kept rather
            // than merged.
            if (v is IEnumerable<Dictionary<string, object>> list)
            {
                var result = new List<LiveStatusField>();
                foreach (var dict in list)
                    result.Add(FieldFromDict(dict));
                return result;
            }
            // Each array element becomes one row. A JsonElement that is not an array falls through
            // to the empty result.
            if (v is JsonElement el && el.ValueKind == JsonValueKind.Array)
            {
                var result = new List<LiveStatusField>();
                foreach (var element in el.EnumerateArray())
                    result.Add(FieldFromJson(element));
                return result;
            }
            return Array.Empty<LiveStatusField>();
        }

        private static LiveStatusField FieldFromDict(Dictionary<string, object> dict)
        {
            // A key that is present but null gives "" for label and source, and a non-string value
            // is turned into text by its ToString.
            var label = dict.TryGetValue("label", out var l) ? l?.ToString() ?? "" : "";
            var source = dict.TryGetValue("source", out var s) ? s?.ToString() ?? "" : "";
            // Example: a map with label "RPM" and source "engine.monitor.rotationRPM" but no
            // format gets format "auto". A null format also gets "auto", but an explicit "" stays
            // "".
            var format = dict.TryGetValue("format", out var f) ? f?.ToString() ?? "auto" : "auto";
            return new LiveStatusField(label, source, format);
        }

        private static LiveStatusField FieldFromJson(JsonElement element)
        {
            // A present property that is a number, boolean, object or array makes GetString throw
            // InvalidOperationException. A JSON null maps to the same default as a missing
            // property.
            var label = element.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "";
            var source = element.TryGetProperty("source", out var s) ? s.GetString() ?? "" : "";
            var format = element.TryGetProperty("format", out var f) ? f.GetString() ?? "auto" : "auto";
            return new LiveStatusField(label, source, format);
        }
    }
}
