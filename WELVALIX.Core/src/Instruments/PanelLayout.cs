/*
 * Serialisable shape of the panel layout file, with each property bound to its JSON name through
 * JsonPropertyName. A panel holds instrument bindings and a dictionary of named containers, each
 * with an ordered list of tile placements that point to catalogue entries by id. Collections and
 * strings start as empty values when the file omits them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Instruments
{
    public sealed class PanelLayout
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonPropertyName("panelName")]
        public string PanelName { get; set; } = "";

        [JsonPropertyName("instruments")]
        public List<InstrumentBinding> Instruments { get; set; } = new();

        /// <summary>
        /// Keys are the container names that ResolveContainer looks up, with ordinal,
        /// case-sensitive matching.
        /// </summary>
        [JsonPropertyName("containers")]
        public Dictionary<string, ContainerLayout> Containers { get; set; } = new();
    }

    public sealed class InstrumentBinding
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("type")]
        public string Type { get; set; } = "";
    }

    public sealed class ContainerLayout
    {
        /// <summary>
        /// Stays null when the file has no "columns" entry.
        /// </summary>
        [JsonPropertyName("columns")]
        public int? Columns { get; set; }

        [JsonPropertyName("tiles")]
        public List<TileEntry> Tiles { get; set; } = new();

        /// <summary>
        /// Defaults to true when the file omits "visible".
        /// </summary>
        [JsonPropertyName("visible")]
        public bool Visible { get; set; } = true;

        [JsonPropertyName("instrumentId")]
        public string? InstrumentId { get; set; }
    }

    public sealed class TileEntry
    {
        [JsonPropertyName("catalogueId")]
        public string CatalogueId { get; set; } = "";

        /// <summary>
        /// LayoutResolver gives half width to a value that starts with "144" and full width to
        /// anything else.
        /// </summary>
        [JsonPropertyName("size")]
        public string Size { get; set; } = "";

        [JsonPropertyName("instrumentId")]
        public string? InstrumentId { get; set; }

        [JsonPropertyName("bias")]
        public string? Bias { get; set; }
    }
}
