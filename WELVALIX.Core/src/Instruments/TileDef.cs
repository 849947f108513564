/*
 * The flat section (tile) definition a container renders: a catalogue entry joined with its
 * placement by LayoutResolver. Section renderers and the config readers beside this file take it
 * as their input.
 */
namespace WELVALIX.Core.Instruments;

public sealed class TileDef
{
    public string Id { get; set; } = "";

    /// <summary>"banner", "measurement", "actionButton" or "control".</summary>
    public string Kind { get; set; } = "control";

    /// <summary>Renderer class name; blank for banner tiles.</summary>
    public string Type { get; set; } = "";

    public string Title { get; set; } = "";

    /// <summary>"half" or "full".</summary>
    public string Width { get; set; } = "full";

    /// <summary>Per-class data, copied from the catalogue entry.</summary>
    public Dictionary<string, object> Config { get; set; } = new();

    public bool Visible { get; set; } = true;
    public string? HelpAnchor { get; set; }
    public string? BannerColour { get; set; }
    public string? BannerForeground { get; set; }
}

/// <summary>The right-hand controls ribbon; its loosely typed config is read by KeyTableRibbonConfig.</summary>
public sealed class RightRibbonDef
{
    public Dictionary<string, object>? Config { get; set; }
}

/// <summary>One key-table tab of the right ribbon.</summary>
public sealed record KeyTableConfig
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<int> ColumnWidths { get; init; } = Array.Empty<int>();
    public bool DefaultVisible { get; init; }
}
