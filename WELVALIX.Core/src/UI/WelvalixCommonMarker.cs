namespace WELVALIX.Core.UI;

/// <summary>
/// Click-target extension factor for the common-marker
/// cursor toggle. The visible diamond is small (6% of host width) but a
/// mouse-down anywhere inside a fatter diamond toggles visibility — the
/// fat band gives an effective click target of ~1.8× the visible marker
/// so the operator does not have to pixel-hunt.
///
/// Static helper so the toggle is pure-function tested independently of
/// ScottPlot's pixel<->coordinate mapping (which needs a live renderer).
/// </summary>
public static class WelvalixCommonMarker
{
    /// <summary>Diamond vertex→vertex factor relative to the visible marker (6%).</summary>
    public static double DiamondSize(double dotDiaHostPx) => dotDiaHostPx * 1.8;
}
