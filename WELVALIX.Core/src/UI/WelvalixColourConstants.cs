namespace WELVALIX.Core.UI;

/// <summary>
/// WELVALIX House Style colours per WELVALIXStyleGuide v0.9.0 §2.1 — palette colours,
/// the 8-step trace series and the semantic aliases UI components consume.
/// All XAML and code-behind must consume these tokens
/// rather than hardcoding colour values.
/// </summary>
public static class WelvalixColourConstants
{
    // ---- Neutrals ----
    /// <summary>Black 000000 — window/app backdrop, graph titles, toolbars.</summary>
    public const string WELVALIX_BLACK = "#000000";
    /// <summary>Black at 50% alpha — translucent overlay fill.</summary>
    public const string WELVALIX_BLACK_50PCT = "#80000000";
    /// <summary>Near Black 0C0C0C — toolbar, ribbon and popup field fill.</summary>
    public const string WELVALIX_NEAR_BLACK = "#0C0C0C";
    /// <summary>Dark Olive 202820 — toolbar button fill (normal state), scrollbar track.</summary>
    public const string WELVALIX_DARK_OLIVE = "#202820";
    /// <summary>Olive Hover 2A3A2A — toolbar button fill (hover state).</summary>
    public const string WELVALIX_OLIVE_HOVER = "#2A3A2A";
    /// <summary>Olive Thumb 3A4A3A — scrollbar thumb.</summary>
    public const string WELVALIX_OLIVE_THUMB = "#3A4A3A";
    /// <summary>Popup background 191919.</summary>
    public const string WELVALIX_POPUP_BG = "#191919";
    /// <summary>Popup hover 1A1A1A — popup field hover, section banner background.</summary>
    public const string WELVALIX_POPUP_HOVER = "#1A1A1A";
    /// <summary>Mid Dark 303030 — button fill (normal state).</summary>
    public const string WELVALIX_MID_DARK = "#303030";
    /// <summary>Border/Grey 404040 — frame / rule, default element border.</summary>
    public const string WELVALIX_BORDER = "#404040";

    // ---- Mid greys ----
    /// <summary>Grey 757575 — inactive text and disabled states.</summary>
    public const string WELVALIX_GREY = "#757575";
    /// <summary>Light Grey AAAAAA — field text and labels.</summary>
    public const string WELVALIX_LIGHT_GREY = "#AAAAAA";

    // ---- Accent colours ----
    /// <summary>White FFFFFF — active text and titles. Also Trace 0.</summary>
    public const string WELVALIX_WHITE = "#FFFFFF";
    /// <summary>Blue 2B90DC — selection indicator, section headings.</summary>
    public const string WELVALIX_BLUE = "#2B90DC";
    /// <summary>Light Blue 4DB8FF — selected hover accent.</summary>
    public const string WELVALIX_BLUE_LIGHT = "#4DB8FF";
    /// <summary>Red FF4444 — warning text, power warning list.</summary>
    public const string WELVALIX_RED = "#FF4444";

    // ---- Status colours ----
    /// <summary>Green 00CC00 — live measurement value, green icon tint.</summary>
    public const string WELVALIX_GREEN = "#00CC00";
    /// <summary>Dark Green 008800.</summary>
    public const string WELVALIX_GREEN_DARK = "#008800";
    /// <summary>Faint Green 003300 — minor gridlines.</summary>
    public const string WELVALIX_GREEN_FAINT = "#003300";
    /// <summary>Yellow CCCC00 — value-edit focus border.</summary>
    public const string WELVALIX_YELLOW = "#CCCC00";
    /// <summary>Amber FFA500 — start action glyph, warning.</summary>
    public const string WELVALIX_AMBER = "#FFA500";

    // ---- Trace series ----
    /// <summary>Trace White.</summary>
    public const string WELVALIX_TRACE_WHITE = "#FFFFFF";
    /// <summary>Trace Red.</summary>
    public const string WELVALIX_TRACE_RED = "#FF0000";
    /// <summary>Trace Green.</summary>
    public const string WELVALIX_TRACE_GREEN = "#00FF00";
    /// <summary>Trace Blue.</summary>
    public const string WELVALIX_TRACE_BLUE = "#0000FF";
    /// <summary>Trace Light Grey.</summary>
    public const string WELVALIX_TRACE_LGREY = "#737C70";
    /// <summary>Trace Pink.</summary>
    public const string WELVALIX_TRACE_PINK = "#FFC0CB";
    /// <summary>Trace Yellow.</summary>
    public const string WELVALIX_TRACE_YELLOW = "#FFFF00";
    /// <summary>Trace Dark Green.</summary>
    public const string WELVALIX_TRACE_DGREEN = "#008800";

    /// <summary>
    /// Per-step trace colour (8-step schedule).
    /// Order per spec §13.11: White / Red / Green / Blue / Light Grey / Pink /
    /// Yellow / Dark Green repeating, 000 → 007 → 000 ... Per-step colour
    /// makes consecutive traces hard to melt together.
    /// </summary>
    public static string GetTraceColour(int step) => (step % 8) switch
    {
        0 => WELVALIX_TRACE_WHITE,    // White
        1 => WELVALIX_TRACE_RED,      // Red
        2 => WELVALIX_TRACE_GREEN,    // Green
        3 => WELVALIX_TRACE_BLUE,     // Blue
        4 => WELVALIX_TRACE_LGREY,    // Light Grey
        5 => WELVALIX_TRACE_PINK,     // Pink
        6 => WELVALIX_TRACE_YELLOW,   // Yellow
        7 => WELVALIX_TRACE_DGREEN,   // Dark Green
        _ => WELVALIX_TRACE_WHITE
    };

    // ---- Named colour aliases (UI components reference these for clarity) ----
    /// <summary>Semantic alias of <see cref="WELVALIX_NEAR_BLACK"/> for the application chrome backdrop.</summary>
    public const string COL_TOOLBAR_BG = WELVALIX_NEAR_BLACK;
    /// <summary>Ribbon band background — same as toolbar (Near Black per §3.6).</summary>
    public const string COL_RIBBON_BG = WELVALIX_NEAR_BLACK;
    /// <summary>Semantic alias of <see cref="WELVALIX_DARK_OLIVE"/> for toolbar button fills (normal state).</summary>
    public const string COL_SMORG_BG = WELVALIX_DARK_OLIVE;
    /// <summary>Toolbar button fill — hover state (Olive Hover).</summary>
    public const string COL_SMORG_HOVER = WELVALIX_OLIVE_HOVER;
    /// <summary>Active advanced-mode background (Dark Olive).</summary>
    public const string COL_ADV_ACTIVE_BG = WELVALIX_DARK_OLIVE;
    /// <summary>Semantic alias of <see cref="WELVALIX_BLACK"/> for the graph panel backdrop.</summary>
    public const string COL_GRAPH_BG = WELVALIX_BLACK;
    /// <summary>Semantic alias of <see cref="WELVALIX_POPUP_BG"/> for popup foreground fills.</summary>
    public const string COL_POPUP_BG = WELVALIX_POPUP_BG;
    /// <summary>Popup field / body cell background (Near Black).</summary>
    public const string COL_POPUP_FIELD_BG = WELVALIX_NEAR_BLACK;
    /// <summary>Popup field hover background.</summary>
    public const string COL_POPUP_FIELD_HOVER = WELVALIX_POPUP_HOVER;
    /// <summary>Popup button fill (normal state) — Mid Dark.</summary>
    public const string COL_POPUP_BUTTON_BG = WELVALIX_MID_DARK;
    /// <summary>Popup button hover fill — Border/Grey.</summary>
    public const string COL_POPUP_BUTTON_HOVER = WELVALIX_BORDER;
    /// <summary>Selected-item accent background (Blue) — used at low alpha for selected ring tints.</summary>
    public const string COL_SELECTED_BG = WELVALIX_BLUE;
    /// <summary>Selected hover accent (Light Blue).</summary>
    public const string COL_SELECTED_HOVER = WELVALIX_BLUE_LIGHT;
    /// <summary>Selected solid ring (focus ring) — Blue, full alpha.</summary>
    public const string COL_RING_SOLID = WELVALIX_BLUE;
    /// <summary>Active text colour (enabled, unselected).</summary>
    public const string COL_TEXT_ACTIVE = WELVALIX_WHITE;
    /// <summary>Inactive text colour (disabled state).</summary>
    public const string COL_TEXT_INACTIVE = WELVALIX_GREY;
    /// <summary>Field-label / muted text colour.</summary>
    public const string COL_TEXT_LABEL = WELVALIX_LIGHT_GREY;
    /// <summary>Popup border colour.</summary>
    public const string COL_POPUP_BORDER = WELVALIX_BORDER;
    /// <summary>Checkbox control surface border / outer band (Border/Grey per §11.8).</summary>
    public const string COL_CHECKBOX_BORDER = WELVALIX_BORDER;

    // ---- Numeric stepper (§11.7) — replaces generic WPF number / slider arrows ----
    /// <summary>Numeric stepper field border (Border/Grey per §11.7).</summary>
    public const string COL_NUMERIC_BORDER = WELVALIX_BORDER;
    /// <summary>Numeric stepper chevron arrow (Light Grey at rest, White on hover per §11.7).</summary>
    public const string COL_NUMERIC_ARROW = WELVALIX_LIGHT_GREY;
    /// <summary>Section banner top-bar background.</summary>
    public const string COL_SECTION_BANNER_BG = WELVALIX_POPUP_HOVER;
    /// <summary>Value-edit focus border + corner circle indicator (Yellow).</summary>
    public const string COL_VALUE_EDIT_BORDER = WELVALIX_YELLOW;
    /// <summary>Warning text in popups (Red per §3.2 / §10.2).</summary>
    public const string COL_WARNING_TEXT = WELVALIX_RED;
    /// <summary>Amber warning text — soft warnings, computed-not-applied state (UUT min-breakdown-voltage indicator).</summary>
    public const string COL_WARNING_AMBER = WELVALIX_AMBER;
    /// <summary>Discard icon tint (Red per §7.1) — fill on download_icon_disc.svg.</summary>
    public const string COL_ICON_TINT_RED = WELVALIX_RED;
    /// <summary>Download / insert / setting icon tint (Green per §7.1) — colour-coded by SVG asset.</summary>
    public const string COL_ICON_TINT_GREEN = WELVALIX_GREEN;
    /// <summary>Forced-export icon tint (Amber per §7.1) — fill on download_icon_frc.svg.</summary>
    public const string COL_ICON_TINT_AMBER = WELVALIX_AMBER;
    /// <summary>Power warning list colour (Red per §10.2 reduced 4-colour warning pattern).</summary>
    public const string COL_POWER_WARNING = WELVALIX_RED;
    /// <summary>Scrollbar thumb — Page / modal lists.</summary>
    public const string COL_SCROLLBAR_THUMB = WELVALIX_OLIVE_THUMB;
    /// <summary>Scrollbar track (Dark Olive).</summary>
    public const string COL_SCROLLBAR_TRACK = WELVALIX_DARK_OLIVE;
    // Graticule + cursor + watermark strokes.
    /// <summary>Graticule major gridline + frame (Trace Green per §3.5.6).</summary>
    public const string COL_GRATICULE_MAJOR = WELVALIX_TRACE_DGREEN;
    /// <summary>Graticule minor gridline (Trace Green faint per §3.5.6).</summary>
    public const string COL_GRATICULE_MINOR = WELVALIX_GREEN_FAINT;
    /// <summary>Cursor line + label (White per §3.5.5).</summary>
    public const string COL_CURSOR_LINE = WELVALIX_WHITE;
    /// <summary>Watermark plus marks (Blue).</summary>
    public const string COL_WATERMARK_PLUS = WELVALIX_BLUE;

    // Graph-title palette consolidated to STD §3.7.7 / §5.3.2
    // (STD v0.9.12). fill ← §3.7.1 Black 50% overlay (#80000000); border ← §3.5 Graticule green (#008800);
    // empty-state ← §3.2 Grey (#757575); coloured state ← §2.1 White (#FFFFFF).
    /// <summary>Graph title band background (Black 50% overlay per STD v0.9.12 §3.7.1 / §5.3.2).</summary>
    public const string COL_GRAPH_TITLE_BG = "#80000000";
    /// <summary>Graph title band border (Graticule green per STD v0.9.12 §3.5 / §5.3.2).</summary>
    public const string COL_GRAPH_TITLE_BORDER = WELVALIX_TRACE_DGREEN;
    /// <summary>Graph title text (White per STD v0.9.12 §2.1 / §5.3.2).</summary>
    public const string COL_GRAPH_TITLE_TEXT = WELVALIX_WHITE;
    /// <summary>Graph title text — empty state before any title is set (Grey per STD v0.9.12 §3.2 / §5.3.2).</summary>
    public const string COL_GRAPH_TITLE_EMPTY = WELVALIX_GREY;

    // ---- Trace series aliases (for graph code that references COL_TRACE_N) ----
    /// <summary>Trace series colour 0 (White).</summary>
    public const string COL_TRACE_0 = WELVALIX_TRACE_WHITE;
    /// <summary>Trace series colour 1 (Red).</summary>
    public const string COL_TRACE_1 = WELVALIX_TRACE_RED;
    /// <summary>Trace series colour 2 (Green).</summary>
    public const string COL_TRACE_2 = WELVALIX_TRACE_GREEN;
    /// <summary>Trace series colour 3 (Blue).</summary>
    public const string COL_TRACE_3 = WELVALIX_TRACE_BLUE;
    /// <summary>Trace series colour 4 (Light Grey).</summary>
    public const string COL_TRACE_4 = WELVALIX_TRACE_LGREY;
    /// <summary>Trace series colour 5 (Pink).</summary>
    public const string COL_TRACE_5 = WELVALIX_TRACE_PINK;
    /// <summary>Trace series colour 6 (Yellow).</summary>
    public const string COL_TRACE_6 = WELVALIX_TRACE_YELLOW;
    /// <summary>Trace series colour 7 (Dark Green).</summary>
    public const string COL_TRACE_7 = WELVALIX_TRACE_DGREEN;
}
