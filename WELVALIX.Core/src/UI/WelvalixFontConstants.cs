namespace WELVALIX.Core.UI;

/// <summary>
/// WELVALIX Font Size Tier Constants per the STD v1.0.3 §1.3 Application
/// Typography. Mirrors WelvalixColourConstants for colour tokens —
/// every XAML <c>FontSize=</c> attribute and
/// <c>FontSize = WelvalixFontConstants.X</c> assignment in code-behind must
/// reference one of the six tiers below; hardcoded literals outside
/// the menu tier (16 px) are a §1.3 violation.
///
/// Tier sizes are integers (pixels) per the §1.3 sizing-in-px contract.
/// The assertElementsRespectWelvalixFonts and assertChromeFontsMatchWelvalixTopLevelTokens
/// bundle tests enumerate this set and reject any other literal.
/// </summary>
public static class WelvalixFontConstants
{
    /// <summary>XS tier (10 px) — axis ticks, small button labels (per spec Amendment 1, 2026-05-14).</summary>
    public const double XS = 10.0;
    /// <summary>SM tier (12 px) — toolbar button labels, status secondary, popup body (was 11).</summary>
    public const double SM = 12.0;
    /// <summary>MD tier (14 px) — body text, field labels, TVS row text (was 12; smallest of the original four).</summary>
    public const double MD = 14.0;
    /// <summary>LG tier (18 px) — primary content, section heads (was 16).</summary>
    public const double LG = 18.0;
    /// <summary>XL tier (22 px) — display values, large UI text (was 20).</summary>
    public const double XL = 22.0;
    /// <summary>XXL tier (28 px) — display, modal headings (was 24).</summary>
    public const double XXL = 28.0;

    /// <summary>Full tier set, in order from smallest to largest. Bundle tests iterate this array to enumerate permitted FontSize literals.</summary>
    public static readonly double[] AllTiers = { XS, SM, MD, LG, XL, XXL };
}
