using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Instruments;

/// <summary>
/// The tileset JSON file (<c>settings/tilesets/&lt;Instrument&gt;.json</c>): the section catalogue
/// for one instrument type. Replaces <c>settings/tiles/&lt;Instrument&gt;.json</c>.
/// </summary>
public sealed class TileCatalogue
{
    /// <summary>Schema version (1).</summary>
    [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;

    /// <summary>Bare instrument name, e.g. <c>"EA103"</c>.</summary>
    [JsonPropertyName("instrument")] public string Instrument { get; set; } = "";

    /// <summary>Human-readable instrument name.</summary>
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";

    /// <summary>Hardware defaults consulted at section-instantiation time (the initial ChnCstm).</summary>
    [JsonPropertyName("channels")] public List<ChannelDef> Channels { get; set; } = new();

    /// <summary>The ChnCstm section definitions every card offers (data, not code).</summary>
    [JsonPropertyName("catalogue")] public List<CatalogueEntry> Catalogue { get; set; } = new();

    /// <summary>The factory default layout for this instrument type.</summary>
    [JsonPropertyName("defaultLayout")] public PanelLayout? DefaultLayout { get; set; }
}

/// <summary>
/// One catalogue section: a class plus opaque <see cref="Config"/>. This <b>is</b> the Section
/// Definition - <c>type</c> is the class reference; the per-class keys live in <see cref="Config"/>.
/// </summary>
public sealed class CatalogueEntry
{
    /// <summary>Unique id within the instrument type, e.g. <c>"regenerator"</c>.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";

    /// <summary>The class name, e.g. <c>"DestreamString"</c>.</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";

    /// <summary>The renderer category (palette filter).</summary>
    [JsonPropertyName("category")] public string Category { get; set; } = "";

    /// <summary>Palette / default title.</summary>
    [JsonPropertyName("title")] public string Title { get; set; } = "";

    /// <summary>Per-class data - the only part specific to the renderer class.</summary>
    [JsonPropertyName("config")] public Dictionary<string, object> Config { get; set; } = new();

    /// <summary>Palette icon id (resolved via the icon resource catalogue).</summary>
    [JsonPropertyName("icon")] public string? Icon { get; set; }

    /// <summary><c>"single"</c> (default) or <c>"multiple"</c> - whether the catalogue may offer this section more than once.</summary>
    [JsonPropertyName("instances")] public string Instances { get; set; } = "single";

    /// <summary>Grid Sizes the renderer may be placed at. Empty = any.</summary>
    [JsonPropertyName("validSizes")] public List<string> ValidSizes { get; set; } = new();

    /// <summary>Containers this renderer may live in (<c>"rect"</c>/<c>"tabs"</c>/<c>"accordion"</c>). Empty = any.</summary>
    [JsonPropertyName("validContainers")] public List<string> ValidContainers { get; set; } = new();

    /// <summary>The seeded placement's Grid Size when undockable; <c>""</c> = the factory picks.</summary>
    [JsonPropertyName("defaultSize")] public string DefaultSize { get; set; } = "";

    /// <summary>The renderer assumed docked by default: <c>"Left"</c>/<c>"Right"</c>/<c>"Centre"</c>; <c>""</c> = undockable.</summary>
    [JsonPropertyName("defaultBias")] public string? DefaultBias { get; set; }

    /// <summary>The F1 deep-link anchor slug; <c>null</c> falls back to <see cref="Id"/>.</summary>
    [JsonPropertyName("helpAnchor")] public string? HelpAnchor { get; set; }
}
