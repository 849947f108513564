/*
 * Holds the settings of one ribbon readout panel, plus static operations a settings panel applies
 * to the whole ribbon layout. A host gets its starting list from ResolveLayout. ResolveLayout
 * prefers a non-empty saved list and otherwise falls back to defaults built by
 * ParseDefaultsFromConfig or DefaultSpaLayout. The host then edits that list in place with
 * AddDisplay, RemoveDisplay, MoveUp, MoveDown and DedupNames. Names act as panel keys, so every
 * path that creates an entry gives it a measureDisplay{n} name, and DedupNames repairs lists whose
 * names collide. The JsonPropertyName attributes fix the camel-case keys System.Text.Json uses for
 * each property.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.UI;

/// <summary>
/// Per-display configuration for the ribbon MEASUREMENTS section.
/// </summary>
/// <remarks>
/// The data and serialisation contract is platform-agnostic. The host loads
/// a saved list, hands it to <see cref="ResolveLayout"/>, and persists its
/// own copy after every settings-panel change.
/// </remarks>
public sealed class MeasurementDisplayConfig
{
    /// <summary>Maximum number of displays allowed in the ribbon.</summary>
    public const int MaxDisplays = 16;

    /// <summary>
    /// Font size presets exposed by the settings panel.
    /// Index into this array via <see cref="TextSize"/>.
    /// </summary>
    public static readonly double[] TextSizeFonts = { 20, 28, 36, 48 };

    /// <summary>
    /// Display names for the same four presets, in the same order as TextSizeFonts, so one TextSize
    /// index selects both a label and a font size.
    /// </summary>
    public static readonly string[] TextSizeLabels =
        { "Small", "Normal", "Large", "Extra Large" };

    /// <summary>
    /// Unique display name, used as the key of the display's panel.
    /// Entries parsed by <see cref="ParseDefaultsFromConfig"/> get positional
    /// names <c>measureDisplay0..measureDisplay{N-1}</c>; runtime adds via
    /// <see cref="AddDisplay"/> pick the lowest unused name.
    /// </summary>
    [JsonPropertyName("name")]
    public string Name { get; set; }

    /// <summary>
    /// Measurement data source key (e.g. <c>ch1_averaged</c>).
    /// </summary>
    [JsonPropertyName("dataSource")]
    public string DataSource { get; set; } = "ch1_averaged";

    /// <summary>Free-text label rendered above the value (e.g. "CURRENT").</summary>
    [JsonPropertyName("label")]
    public string Label { get; set; } = "CURRENT";

    /// <summary>
    /// Display format. Supported values:
    /// <list type="bullet">
    /// <item><c>rangeBased</c> — value formatted with the current range's auto-prefix (e.g. "10.000 uA") (default)</item>
    /// <item><c>fixed</c> — fixed decimal places with no prefix (e.g. "0.0001")</item>
    /// </list>
    /// Legacy <c>normal</c> values are accepted and normalised to
    /// <c>rangeBased</c> by <see cref="Format"/>; re-save writes the
    /// normalised value.
    /// </summary>
    [JsonPropertyName("format")]
    public string Format
    {
        get => _format;
        // The setter rewrites the legacy value as it is stored, so reading the property back, or
        // re-serialising it, yields rangeBased for it. Any other string, including an unknown one,
        // is stored unchanged.
        set => _format = value == "normal" ? "rangeBased" : value;
    }

    /// <summary>
    /// Decimal places for the "fixed" format. Default 4.
    /// </summary>
    [JsonPropertyName("decimalPlaces")]
    public int DecimalPlaces { get; set; } = 4;

    /// <summary>Display background colour as <c>"#RRGGBB"</c>.</summary>
    [JsonPropertyName("backgroundColour")]
    public string BackgroundColour { get; set; } = "#220000";

    /// <summary>Text colour as <c>"#RRGGBB"</c>.</summary>
    [JsonPropertyName("textColour")]
    public string TextColour { get; set; } = "#FFFFFF";

    /// <summary>
    /// Range index override. <c>-1</c> (default) means "use the channel's
    /// current range".
    /// </summary>
    [JsonPropertyName("rangeIndex")]
    public int RangeIndex { get; set; } = -1;

    /// <summary>
    /// Display width in pixels. Default 288.
    /// </summary>
    [JsonPropertyName("displayWidth")]
    public int DisplayWidth { get; set; } = 288;

    /// <summary>
    /// Index into <see cref="TextSizeFonts"/>. 0=Small (20), 1=Normal (28, default),
    /// 2=Large (36), 3=Extra Large (48). Independently per display.
    /// </summary>
    [JsonPropertyName("textSize")]
    public int TextSize { get; set; } = 1;

    // ── Constructors ──────────────────────────────────────────────────────

    private string _format = "rangeBased";

/// <summary>
/// Only the name is set here and every other property keeps its initializer default. The object
/// initializers used by the factory methods below run after this constructor and override those
/// defaults.
/// </summary>
public MeasurementDisplayConfig(string name) => Name = name;

    /// <summary>
    /// Parameterless constructor for deserialisation. Sets
    /// <see cref="Name"/> to <c>measureDisplay0</c>.
    /// </summary>
    public MeasurementDisplayConfig() : this("measureDisplay0") { }

    // ── Layout manipulation (pure — Unit-testable without a UI host) ──────

    /// <summary>
    /// Resolve the effective per-display layout from a host's saved list:
    /// <list type="bullet">
    /// <item>If <paramref name="saved"/> is non-empty, a copy of it is returned.</item>
    /// <item>Otherwise the descriptor defaults (parsed by
    ///       <see cref="ParseDefaultsFromConfig"/>) are returned.</item>
    /// </list>
    /// </summary>
    public static List<MeasurementDisplayConfig> ResolveLayout(
        IReadOnlyList<MeasurementDisplayConfig>? saved,
        List<MeasurementDisplayConfig> descriptorDefaults)
    {
        // A saved list wins only when it has at least one entry; null or empty falls through to
        // the defaults. The copy is a new List, so adding or removing entries in the result leaves
        // the caller's collection alone, but the config objects inside are shared.
        if (saved != null && saved.Count > 0)
        {
            return new List<MeasurementDisplayConfig>(saved);
        }
        // The defaults list comes back as the same instance, not a copy, so in-place edits to the
        // resolved layout also change the list the caller passed in.
        return descriptorDefaults;
    }

    /// <summary>
    /// Parse the descriptor's MEASUREMENTS default displays from the
    /// <c>defaultDisplays</c> entry of the right-ribbon configuration.
    /// Returns an empty list when the section is absent or malformed.
    /// </summary>
    /// <remarks>
    /// Each display entry contributes <c>dataSource</c>, <c>label</c>,
    /// <c>backgroundColour</c>, <c>textColour</c>, and <c>width</c>. Names
    /// are auto-assigned in array order via <c>measureDisplay{i}</c>.
    /// </remarks>
    public static List<MeasurementDisplayConfig> ParseDefaultsFromConfig(
        IReadOnlyDictionary<string, object>? rightRibbonConfig)
    {
        var result = new List<MeasurementDisplayConfig>();
        if (rightRibbonConfig == null) return result;

        // The value must be a JsonElement holding an array, which is the form System.Text.Json
        // gives object-typed dictionary values. A value of any other type, or a non-array element,
        // yields the empty list.
        if (!rightRibbonConfig.TryGetValue("defaultDisplays", out var raw)) return result;
        if (raw is not System.Text.Json.JsonElement jsonArr
            || jsonArr.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            return result;
        }

        var index = 0;
        try
        {
        foreach (var elem in jsonArr.EnumerateArray())
        {
            // For each string field, the default is used both when the key is missing and when its
            // value is JSON null. Width is read only when it is a JSON number, so a string width
            // such as "300" gives 288. Keys not read here, such as format, textSize and
            // rangeIndex, keep their initializer defaults. A three-element array yields
            // measureDisplay0 to measureDisplay2 in array order.
            var cfg = new MeasurementDisplayConfig($"measureDisplay{index}")
            {
                DataSource = elem.TryGetProperty("dataSource", out var ds) ? ds.GetString() ?? "ch1_averaged" : "ch1_averaged",
                Label = elem.TryGetProperty("label", out var lb) ? lb.GetString() ?? "CURRENT" : "CURRENT",
                BackgroundColour = elem.TryGetProperty("backgroundColour", out var bg) ? bg.GetString() ?? "#220000" : "#220000",
                TextColour = elem.TryGetProperty("textColour", out var tc) ? tc.GetString() ?? "#FFFFFF" : "#FFFFFF",
                DisplayWidth = elem.TryGetProperty("width", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? w.GetInt32() : 288,
            };
            result.Add(cfg);
            index++;
        }
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return new List<MeasurementDisplayConfig>();
        }
        return result;
    }

    /// <summary>
    /// Append a fresh display (auto-generated unique name) to <paramref name="layout"/>.
    /// No-op when at <see cref="MaxDisplays"/>.
    /// </summary>
    public static void AddDisplay(List<MeasurementDisplayConfig> layout)
    {
        // Adding is silently refused at 16 entries, so a caller needing feedback must compare the
        // count before and after.
        if (layout.Count >= MaxDisplays) return;

        // Pick the lowest measureDisplay{n} name not already in use.
        var index = 0;
        // The set holds the current names, so gaps left by removals are reused. With
        // measureDisplay0 and measureDisplay2 present, the loop stops at index 1.
        var taken = new HashSet<string>(layout.Select(c => c.Name));
        while (taken.Contains($"measureDisplay{index}")) index++;

        var fresh = new MeasurementDisplayConfig($"measureDisplay{index}")
        {
            DataSource = "ch1_averaged",
            Label = "CURRENT",
        };
        layout.Add(fresh);
    }

    /// <summary>
    /// Keep the first occurrence of each name in <paramref name="layout"/>
    /// and rename every later duplicate to a fresh
    /// <c>measureDisplay{minimumUnusedIndex}</c> name.
    /// </summary>
    /// <remarks>
    /// No-op when all names are unique.
    /// </remarks>
    public static void DedupNames(List<MeasurementDisplayConfig> layout)
    {
        // The seen set holds only names met so far, so a duplicate can be renamed to a name a
        // later entry already carries; that later entry is then renamed in turn. For example,
        // measureDisplay0, measureDisplay0, measureDisplay1 becomes measureDisplay0,
        // measureDisplay1, measureDisplay2.
        var seen = new HashSet<string>();
        for (var i = 0; i < layout.Count; i++)
        {
            var name = layout[i].Name;
            if (seen.Add(name)) continue;   // first occurrence — keep

            // Duplicate: rename and keep walking. The new name is added
            // to `seen` so a later copy of it would trip again.
            var n = 0;
            while (seen.Contains($"measureDisplay{n}")) n++;
            var fresh = $"measureDisplay{n}";
            layout[i].Name = fresh;
            seen.Add(fresh);
        }
    }

    /// <summary>
    /// Remove the display at <paramref name="index"/>. No-op when the
    /// remainder would drop below 1 display, or when the index is out of
    /// range.
    /// </summary>
    public static void RemoveDisplay(List<MeasurementDisplayConfig> layout, int index)
    {
        // At least one display is always kept, so a one-entry or empty layout is left untouched
        // whatever the index.
        if (layout.Count <= 1) return;
        if (index < 0 || index >= layout.Count) return;
        layout.RemoveAt(index);
    }

    /// <summary>
    /// Swap the display at <paramref name="index"/> with the previous one.
    /// No-op when already at the top.
    /// </summary>
    public static void MoveUp(List<MeasurementDisplayConfig> layout, int index)
    {
        // Index 0 has no predecessor and indexes past the end are ignored. The tuple assignment
        // swaps the two slots in place, so moving index 2 up puts its entry at index 1.
        if (index <= 0 || index >= layout.Count) return;
        (layout[index - 1], layout[index]) = (layout[index], layout[index - 1]);
    }

    /// <summary>
    /// Swap the display at <paramref name="index"/> with the next one.
    /// No-op when already at the bottom.
    /// </summary>
    public static void MoveDown(List<MeasurementDisplayConfig> layout, int index)
    {
        // The guard uses Count - 1 because the last entry has no successor. An empty list always
        // fails it and is left as is.
        if (index < 0 || index >= layout.Count - 1) return;
        (layout[index + 1], layout[index]) = (layout[index], layout[index + 1]);
    }

    /// <summary>
    /// Default 4-display layout (current, maximum +, maximum -, resistance)
    /// for hosts whose configuration doesn't declare <c>defaultDisplays</c>.
    /// </summary>
    /// <param name="dualChannel">
    /// When <c>true</c>, a 5th display for Ch.2 averaged current is appended.
    /// </param>
    public static List<MeasurementDisplayConfig> DefaultSpaLayout(bool dualChannel = false)
    {
        // Properties not set below keep their initializer defaults. The first three displays
        // therefore get white text, and every display is 288 pixels wide with the Normal text
        // size.
        var layout = new List<MeasurementDisplayConfig>
        {
            new("measureDisplay0")
            {
                DataSource      = "ch1_averaged",
                Label           = "CURRENT",
                BackgroundColour = "#220000",
            },
            new("measureDisplay1")
            {
                DataSource      = "ch1_max_positive",
                Label           = "MAXIMUM +",
                BackgroundColour = "#220000",
            },
            new("measureDisplay2")
            {
                DataSource      = "ch1_max_negative",
                Label           = "MAXIMUM -",
                BackgroundColour = "#220000",
            },
            new("measureDisplay3")
            {
                DataSource      = "ch1_resistance",
                Label           = "RESISTANCE",
                BackgroundColour = "#000000",
                TextColour      = "#44FF88",
            },
        };

        // The second-channel display always takes the fifth slot and the name measureDisplay4,
        // continuing the positional names of the first four.
        if (dualChannel)
        {
            layout.Add(new MeasurementDisplayConfig("measureDisplay4")
            {
                DataSource      = "ch2_averaged",
                Label           = "CURRENT Ch.2",
                BackgroundColour = "#000022",
                TextColour      = "#4488FF",
            });
        }

        return layout;
    }
}
