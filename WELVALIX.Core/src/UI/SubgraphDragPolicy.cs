/*
 * Computes the sub-graph view centre while the mouse is pressed and dragged over a time axis, and
 * keeps that centre from running past the newest data. Compute handles the initial press and later
 * drag events. The caller passes back the offset it returned on each later call. ClampCentreToData
 * caps a proposed centre so the window ends no later than dataMax.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Result of the press-handler's mode-switch logic. Either:
/// - Keep the centre AND hold a non-zero drag offset (press INSIDE window)
/// - Set the centre to click + zero offset (fresh press OUTSIDE window)
/// - Continue drag with held offset (subsequent event)
/// </summary>
public readonly record struct SubgraphDragResult(
    double WindowCentre,
    double DragOffset);

/// <summary>
/// Owns the mouse-press / drag centre + offset logic for the subgraph.
/// On the INITIAL press, if the valid window already CONTAINS the click
/// position, preserve the current centre and hold the click offset from
/// it (so the user can grab and move the window content). If the click is OUTSIDE
/// the current window, jump the centre to the click position with zero offset.
/// </summary>
public static class SubgraphDragPolicy
{
    /// <summary>
    /// Computes the new centre + drag offset for a mouse-press event.
    /// On initial press: if click is INSIDE the current window, PRESERVE the
    /// current centre and hold the offset (drag = window content moves with
    /// mouse). If click is OUTSIDE, JUMP the centre to the click.
    /// On subsequent drag events: centre = click + offset.
    /// </summary>
    public static SubgraphDragResult Compute(
        double clickDataTime,
        double currentCentre,
        double timebaseWindow,
        bool isInitialPress,
        double currentOffset)
    {
        if (isInitialPress)
        {
            // Valid window is [centre - window/2, centre + window/2].
            // If click is INSIDE that range, preserve centre + hold offset
            // so drag pans the window. Otherwise jump centre to click.
            var halfWindow = timebaseWindow / 2.0;
            var validStart = currentCentre - halfWindow;
            var validEnd = currentCentre + halfWindow;
            // Both edges count as inside. With centre 10 and window 4, the valid range is [8, 12],
            // so clicks at 8 or 12 keep the centre.
            var isInside = clickDataTime >= validStart && clickDataTime <= validEnd;
            if (isInside)
            {
                // Worked example: centre 10, click 9 gives offset 1; a later drag event at 11 then
                // sets the centre to 12, so the content follows the mouse.
                var heldOffset = currentCentre - clickDataTime;
                return new SubgraphDragResult(currentCentre, heldOffset);
            }
            // A click outside the window, such as 15 with range [8, 12], moves the centre to 15
            // with offset 0, so later drags track the cursor directly.
            return new SubgraphDragResult(clickDataTime, 0);
        }
        else
        {
            // Later events ignore the window bounds and apply the held offset as it is.
            return new SubgraphDragResult(
                clickDataTime + currentOffset,
                currentOffset);
        }
    }

    /// <summary>
    /// Clamp a proposed new window centre so the window end (centre + window/2)
    /// does not overshoot the data max. Returns the centre unchanged when dataMax
    /// is non-positive (the caller should treat that as "no clamp to apply yet").
    /// </summary>
    /// <remarks>
    /// Same shape as <see cref="SubgraphSnapToLivePolicy"/> — a pure helper
    /// that takes the gate inputs as parameters and returns a single outcome,
    /// no UI handles.
    /// REQUIREMENTS §A.19 sub-graph view-window semantics: live-follow's
    /// snap decision gates on "user dragged past dataMax" — without this clamp
    /// the window end overshoots, the gate never sees newWindowEnd >= dataMax,
    /// and the trace pins left instead of flowing.
    /// </remarks>
    public static double ClampCentreToData(double centre, double timebaseWindow, double dataMax)
    {
        if (dataMax <= 0.0)
        {
            return centre;
        }
        var halfWindow = timebaseWindow / 2.0;
        // Worked example: dataMax 20 and window 4 give a largest centre of 18, so a proposed 19
        // becomes 18 and the window ends exactly at 20.
        var maxCentre = dataMax - halfWindow;
        // Only the upper side is limited; a centre below the data start passes through unchanged.
        return Math.Min(centre, maxCentre);
    }
}
