/*
 * Computes canvas scale and scroll offsets for zoom clicks, fit-to-content and zooming about a
 * point, all within one scale range. Step and Fit clamp their results, FitView builds on Fit, and
 * ZoomAbout uses whatever new scale the caller chose, for example from Step. All offset math
 * assumes screen = content × scale + offset.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Client-side zoom math for the Experiment Layout canvas.
/// </summary>
/// <remarks>
/// Every method is a pure function of its explicit inputs (no WinForms
/// dependency) so the FitView / ZoomAbout contracts are headless-testable —
/// same pure-function extraction convention as ElapsedClockDecider.
/// These methods only compute what the canvas's scale and offset should become.
/// </remarks>
public static class ExperimentZoom
{
    /// <summary>The canvas scale range — zoom-out floor / zoom-in cap.</summary>
    public const double Min = 0.2;
    /// <summary>
    /// From 1.0, three zoom-in steps reach 1.953125 and the fourth clamps to 2.0. Seven zoom-out
    /// steps reach about 0.2097, and the eighth clamps to 0.2.
    /// </summary>
    public const double Max = 2.0;

    /// <summary>One zoom-in/out click's multiplicative step (1.25x).</summary>
    public const double Factor = 1.25;

    /// <summary>
    /// The next scale one zoom-in (zoomIn=true) / zoom-out click away from
    /// current, clamped into [<see cref="Min"/>, <see cref="Max"/>].
    /// </summary>
    public static double Step(double current, bool zoomIn) =>
        Clamp(zoomIn ? current * Factor : current / Factor);

    /// <summary>
    /// The scale that makes a contentW x contentH bounding box fit a
    /// viewportW x viewportH viewport whole (limited by the tighter
    /// of the two axes), clamped into [<see cref="Min"/>, <see cref="Max"/>].
    /// Degenerate non-positive inputs (e.g. a not-yet-measured viewport)
    /// return 1.0 (no zoom).
    /// </summary>
    public static double Fit(double contentW, double contentH, double viewportW, double viewportH)
    {
        // Non-positive sizes would give zero or infinite ratios, so the neutral scale is used
        // instead.
        if (contentW <= 0 || contentH <= 0 || viewportW <= 0 || viewportH <= 0)
            return 1.0;
        // The tighter axis wins: content of 2000×500 in a 1000×800 viewport gives min(0.5, 1.6) =
        // 0.5.
        return Clamp(Math.Min(viewportW / contentW, viewportH / contentH));
    }

    /// <summary>Clamps one scale value into [<see cref="Min"/>, <see cref="Max"/>].</summary>
    public static double Clamp(double scale) => Math.Clamp(scale, Min, Max);

    /// <summary>
    /// Whole-content framing: the fit scale AND the scroll offset that
    /// centers content's bounding box (minX/minY/contentW/contentH, content
    /// space) on the viewport. The host draws with
    /// screen = world * scale + offset, so centering world coordinate w
    /// under viewport coordinate v needs offset = v - w * scale.
    /// </summary>
    public static (double Scale, double OffsetX, double OffsetY) FitView(
        double minX, double minY, double contentW, double contentH,
        double viewportW, double viewportH)
    {
        // For degenerate sizes Fit returns 1.0, but the offsets below are still computed from the
        // raw sizes.
        double scale = Fit(contentW, contentH, viewportW, viewportH);
        // Example: minX 100, minY 50, content 2000×500 and viewport 1000×800 give scale 0.5,
        // offsetX = (1000 − 1000)/2 − 50 = −50 and offsetY = (800 − 250)/2 − 25 = 250. World x 100
        // then maps to screen 0, and x 2100 maps to 1000.
        double offsetX = (viewportW - contentW * scale) / 2.0 - minX * scale;
        double offsetY = (viewportH - contentH * scale) / 2.0 - minY * scale;
        return (scale, offsetX, offsetY);
    }

    /// <summary>
    /// Zoom about a fixed pivot point: the new scroll offset that keeps
    /// the CONTENT point currently at screen pivot (pivotX, pivotY)
    /// still at that screen position once the scale changes from
    /// oldScale to newScale (screen = content * scale + offset).
    /// </summary>
    public static (double OffsetX, double OffsetY) ZoomAbout(
        double oldScale, double oldTx, double oldTy,
        double newScale, double pivotX, double pivotY)
    {
        // Turns the pivot back into content coordinates using the old transform; oldScale must be
        // non-zero.
        double px = (pivotX - oldTx) / oldScale;
        double py = (pivotY - oldTy) / oldScale;
        // Example: old scale 1, offset 0 and pivot 200 give content 200. At new scale 2 the offset
        // becomes 200 − 400 = −200, and 200 × 2 − 200 lands back on 200.
        return (pivotX - px * newScale, pivotY - py * newScale);
    }
}
