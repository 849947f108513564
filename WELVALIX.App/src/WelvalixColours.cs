/*
 * Holds the application's colour palette in two parallel forms: hex string constants and opaque
 * brushes. The brushes are created once, when the class is first touched, and are then shared by
 * every control that reads them. The brushes repeat their hex literals instead of reading the
 * constants, so retuning a colour means editing the constant and every brush that carries the same
 * value. A malformed literal makes Color.Parse throw during static initialisation, which surfaces
 * as a TypeInitializationException on the first access to any member.
 */
using Avalonia.Media;

namespace WELVALIX.App;

/// <summary>
/// Canonical colour palette for the WELVALIX application.
/// </summary>
public static class WelvalixColours
{
    // ── Raw hex (for any runtime colour manipulation if ever needed) ──────────
    public const string DarkBg     = "#0C0C0C";
    public const string SmorgBg    = "#202820";
    public const string SmorgHover = "#2A3A2A";
    public const string AdvActive  = "#202820";
    public const string Blue       = "#2B90DC";
    public const string BlueHover  = "#4DB8FF";
    public const string White      = "#FFFFFF";
    public const string Grey       = "#757575";
    public const string Red        = "#FF4444";
    public const string Green      = "#00CC00";

    // ── SolidColorBrush instances (opaque) ────────────────────────────────────
    private static SolidColorBrush Brush(string hex) =>
        new(Color.Parse(hex), 1.0);

    public static readonly IBrush DarkBgBrush         = Brush("#0C0C0C");
    /// <summary>
    /// Same colour as DarkBgBrush but a separate instance, so the ribbon background can be changed
    /// without touching the other dark surfaces.
    /// </summary>
    public static readonly IBrush RibbonBgBrush       = Brush("#0C0C0C"); // RibbonBorder/Ribbon
    public static readonly IBrush SmorgBgBrush        = Brush("#202820");
    public static readonly IBrush SmorgHoverBrush     = Brush("#2A3A2A");
    public static readonly IBrush AdvActiveBrush      = Brush("#202820");
    public static readonly IBrush GraphBgBrush        = Brush("#000000");
    public static readonly IBrush PopupBgBrush        = Brush("#191919");
    public static readonly IBrush PopupFieldBgBrush   = Brush("#0C0C0C");
    public static readonly IBrush PopupFieldHoverBrush  = Brush("#1A1A1A");
    public static readonly IBrush PopupButtonBgBrush    = Brush("#303030");
    public static readonly IBrush PopupButtonHoverBrush = Brush("#404040");

    public static readonly IBrush BlueBrush           = Brush("#2B90DC");
    public static readonly IBrush BlueHoverBrush      = Brush("#4DB8FF");
    public static readonly IBrush RingSolidBrush      = Brush("#2B90DC");  // BlueBrush
    public static readonly IBrush WhiteBrush          = Brush("#FFFFFF");
    public static readonly IBrush GreyBrush           = Brush("#757575");
    public static readonly IBrush LabelBrush          = Brush("#AAAAAA");
    public static readonly IBrush PopupBorderBrush    = Brush("#404040");
    public static readonly IBrush CheckboxBorderBrush = Brush("#404040");
    /// <summary>
    /// Kept as its own brush with the same value as LabelBrush; changing one does not change the
    /// other.
    /// </summary>
    public static readonly IBrush NumericArrowBrush   = Brush("#AAAAAA"); // LabelBrush

    public static readonly IBrush RedBrush            = Brush("#FF4444");
    public static readonly IBrush GreenBrush          = Brush("#00CC00");
    public static readonly IBrush AmberBrush          = Brush("#FFBF00");
    public static readonly IBrush PowerWarningBrush   = Brush("#FF4444");
    public static readonly IBrush WarningTextBrush    = Brush("#FF4444"); // RedBrush

    // ── Calibration section banner ─────────────────────────────────────────────
    public static readonly IBrush SectionBannerBgBrush = Brush("#1A1A1A");
}
