/*
 * Sizes a scope card as a square plot area plus fixed chrome on each axis, using whichever axis
 * leaves less room. Example: 300x200 available space with 20x40 chrome gives min(280, 160)=160, so
 * the card is 180x200.
 */
namespace WELVALIX.Core.UI.Welvalix;

/// <summary>
/// One instrument's scope square size from the host's available space — pure,
/// host-agnostic, Avalonia-free, unit-testable with no UI host.
///
/// For BOTH the multi-scope cell AND the single/maximised scope (1x1).
/// </summary>
public static class WelvalixScopeSquare
{
    /// <summary>
    /// Card width and height (AvaPlot pixels) for the selected instrument: the scope
    /// square takes the shorter side of the space left after chrome
    /// (<c>side = min(availW - chromeW, availH - chromeH)</c>, never below 0), and
    /// the chrome is then added back on each axis.
    ///
    /// <para>If the cell is smaller than the chrome on one axis the scope square
    /// clips to 0 and the chrome still adds back in full, so the outer card only
    /// spills past the cell on the axis already short.</para>
    /// </summary>
    public static (double Width, double Height) Compute(
        double availW, double availH, double chromeW, double chromeH)
    {
        double side = Math.Min(availW - chromeW, availH - chromeH);
        // Negative room becomes 0, so the card is never smaller than its chrome.
        if (side < 0) side = 0;
        return (side + chromeW, side + chromeH);
    }
}
