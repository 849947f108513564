/*
 * Decides whether a drag that reaches the newest data should switch the sub-graph back to live
 * following, using only its three inputs.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Owns the "drag-to-end snaps back to live" decision for the sub-graph view
/// window. When a drag clamps the new window end AT (or past) the current data
/// max and the cell is currently live-capable, the sub-graph should re-engage
/// live-follow rather than leave the trace visually frozen at the prior
/// live-start. Stateless and UI-free.
///
/// Synthesized from REQUIREMENTS §A.17 (timebase / window controls list the
/// LIVE quick-action and the drag-vs-snap interplay on the sub-graph view
/// window).
///
/// Both conditions are required: a non-live-capable cell (post-hoc data
/// viewer) never snaps to live.
/// </summary>
public static class SubgraphSnapToLivePolicy
{
    /// <summary>
    /// True when a drag's clamped new window end is at or past the data max AND
    /// the cell is currently live-capable. False otherwise — including when the
    /// cell is in post-hoc (data-viewer) mode where live-follow cannot apply,
    /// and when no data has arrived yet (dataMax non-positive).
    /// </summary>
    public static bool ShouldSnapToLive(double newWindowEnd, double dataMax, bool isLiveCapable)
    {
        if (!isLiveCapable) return false;
        if (dataMax <= 0.0) return false;
        // Equality counts. A centre clamped to 18 with a window of 4 ends at 20, so when dataMax
        // is 20 this returns true for a live-capable cell.
        return newWindowEnd >= dataMax;
    }
}
