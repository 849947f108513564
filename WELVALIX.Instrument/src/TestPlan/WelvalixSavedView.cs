/*
 * Decides which zoom and centre a pin replay uses. It takes the recorded view when IsValid accepts
 * it and otherwise targets the pin's pixel position.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Replay viewport policy. Pure logic, no UI types: re-applies the view (zoom and centre)
/// recorded with a pin when it is usable, so a replay shows the pin target in the window.
/// </summary>
public static class WelvalixSavedView
{
    /// <summary>
    /// True when (zoom, viewCentreX, viewCentreY) is a usable recorded view: zoom &gt; 0 and not the
    /// initial (0,0) origin sentinel.
    /// </summary>
    public static bool IsValid(double zoom, double viewCentreX, double viewCentreY)
        => zoom > 0 && (viewCentreX != 0 || viewCentreY != 0);

    /// <summary>
    /// Resolves the view to use for a pin replay/render: the recorded zoom+centre when the saved view
    /// is valid, else the supplied fallback. Returns the effective scale (recorded zoom when positive,
    /// else <paramref name="currentScale"/>) and the effective target (recorded (viewCentreX, viewCentreY)
    /// when valid, else (pixelX, pixelY)).
    /// </summary>
    public static (double Scale, double TargetX, double TargetY) ResolvePinTarget(
        double zoom, double viewCentreX, double viewCentreY,
        double pixelX, double pixelY, double currentScale)
    {
        // Scale and target are chosen separately. Zoom 2 with centre (0,0) keeps scale 2 but
        // targets (pixelX, pixelY). Zoom 0 with centre (10,5) uses currentScale and also the pixel
        // target.
        double scale = zoom > 0 ? zoom : currentScale;
        if (!IsValid(zoom, viewCentreX, viewCentreY))
            return (scale, pixelX, pixelY);
        return (scale, viewCentreX, viewCentreY);
    }
}
