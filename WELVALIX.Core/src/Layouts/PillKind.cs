namespace WELVALIX.Core.Layouts;

/// <summary>
/// One row of an instrument's pill catalogue: what a pill <i>is</i> (its channel
/// tag and the module it drives), before any instance exists. Instruments declare
/// a fixed set of these as a C# literal catalogue; nothing here is discovered by
/// runtime reflection. The banner styling keys live here too.
/// </summary>
/// <param name="ChannelTag">The Setup Table channel this pill's value lives on (e.g.
/// <c>"Temp"</c>). Several kinds may share one channel (one per display type);
/// null = a control-only pill with no value.</param>
/// <param name="ModuleId">The module id or toggle id the pill drives; together with
/// <paramref name="ChannelTag"/> it names the kind.</param>
/// <param name="DefaultLabel">The banner text this kind gets when seeded into a new
/// run, e.g. <c>"Temp"</c>. <see cref="PillRecord"/> holds its own copy.</param>
public sealed record PillKind(string? ChannelTag, string ModuleId, string DefaultLabel)
{
    /// <summary>Which component this pill renders as. <c>"cell"</c> (the default)
    /// draws the full banner + value cell; other values such as
    /// <c>"infoStrip"</c>, <c>"actionStrip"</c> or <c>"bufferBlock"</c> place the
    /// pill in the matching strip or block.</summary>
    public string Container { get; init; } = "cell";

    /// <summary>App.xaml brush resource the banner band fills with.</summary>
    public string? BannerBrushKey { get; init; }

    /// <summary>App.xaml brush resource the banner text draws in.</summary>
    public string? BannerTextBrushKey { get; init; }

    /// <summary>Device-section grouping key; null when the kind declares no
    /// section.</summary>
    public string? SectionId { get; init; }
}
