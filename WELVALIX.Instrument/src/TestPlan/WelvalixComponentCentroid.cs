/*
 * Averages the positions of all pins belonging to one component to give a point the view can be
 * centered on. Returns null when there is nothing to center on.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Linq;

/// <summary>
/// Centroid of a component's placed pins in underlay-pixel space — the point the
/// Edit Component auto-scroll centers the viewport on (reuse of the
/// <c>CenterViewportTo</c> single honoring method; no new honoring path).
///
/// Returns <c>null</c> when the component has no placed pins (nothing to center
/// on). The arithmetic mean is the documented choice over a bounding-box midpoint:
/// for a DIP/rect-IC the pins span the whole body, so mean and bbox-midpoint agree
/// near the body centre; the mean is the simpler, obviously-deterministic pick, and
/// a 2-pin resistor's mean is exactly the on-card midpoint.
///
/// Free of WPF so the dotnet-test net8.0 cell can exercise it.
/// </summary>
public static class WelvalixComponentCentroid
{
    /// <summary>
    /// Mean of the pixel coords of every pin whose <c>ComponentUid</c> equals
    /// <paramref name="componentUid"/>. <c>null</c> when plan is null / no such pin.
    /// </summary>
    public static (double X, double Y)? Of(WelvalixPlanFile plan, string? componentUid)
    {
        if (plan == null || string.IsNullOrEmpty(componentUid))
        {
            return null;
        }

        // Matching uses plain string equality, so uids that differ only in case are not included.
        // The list is built once so both averages walk exactly the same pins.
        var pins = plan.Pins.Where(p => p.ComponentUid == componentUid).ToList();
        if (pins.Count == 0)
        {
            return null;
        }

        // Example: pins at (10, 20) and (30, 40) give (20, 30). The Count check above keeps
        // Average from throwing on an empty sequence.
        var meanX = pins.Average(p => p.PixelX);
        var meanY = pins.Average(p => p.PixelY);
        return (meanX, meanY);
    }
}
