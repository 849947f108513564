/*
 * Turns one catalogue section into a flat, typed Step-Generator config. FromSection copies the
 * title and banner colour and pulls five keys out of the section's loose Config dictionary through
 * two readers that never throw on absent or odd values. A null banner colour becomes "", so every
 * string property is always non-null.
 */
using System.Collections.Generic;

namespace WELVALIX.Core.Instruments;

/// <summary>
/// A Step-Generator section's title plus its three model-param keys,
/// its optional Mode / Clamp toggle spans, and banner colour,
/// all read from a catalogue section's opaque <see cref="TileDef.Config"/> bag.
/// </summary>
public sealed record StepGeneratorConfig
{
    public string Title { get; init; } = "";
    public string BannerColour { get; init; } = "";
    public string StepParam { get; init; } = "";
    public string OffsetParam { get; init; } = "";
    public string CountParam { get; init; } = "";
    public bool ShowMode { get; init; }
    public bool ShowClamp { get; init; }

    /// <summary>Builds a config from a catalogue section; a missing key reads as empty (omitted).</summary>
    public static StepGeneratorConfig FromSection(TileDef section) =>
        new()
        {
            Title = section.Title, BannerColour = section.BannerColour ?? "",
            StepParam = ReadString(section.Config, "stepParam"), OffsetParam = ReadString(section.Config, "offsetParam"),
            CountParam = ReadString(section.Config, "countParam"),
            ShowMode = ReadBool(section.Config, "showMode"), ShowClamp = ReadBool(section.Config, "showClamp")
        };

    /// <summary>
    /// A key that is present but holds null also yields ""; any other value is rendered through its
    /// ToString.
    /// </summary>
    private static string ReadString(Dictionary<string, object> cfg, string key) =>
        cfg.TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

    /// <summary>
    /// True only for a boxed true or for text that bool.TryParse reads as true, so "yes", a number
    /// or a missing key all read as false.
    /// </summary>
    private static bool ReadBool(Dictionary<string, object> cfg, string key) =>
        cfg.TryGetValue(key, out var v) && (v is bool b ? b : bool.TryParse(v?.ToString(), out var p) && p);
}
