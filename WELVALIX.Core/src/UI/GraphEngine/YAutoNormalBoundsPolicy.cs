/*
 * Turns a data range into automatic Y bounds. The largest magnitude is snapped up
 * YAutoNormalLadder, and polarity then sets the range to run from zero up, from zero down, or both
 * ways.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Chooses NORMAL Y auto-bounds from a snap-ladder policy rather than data peaks.
/// The largest absolute data value is snapped up the ladder; Positive polarity uses
/// [0, snapped], Negative mirrors it to [-snapped, 0], anything else is symmetric.
/// </summary>
public static class YAutoNormalBoundsPolicy
{
    public static (double min, double max) Compute(string polarity, double dataMin, double dataMax)
    {
        double snapped = YAutoNormalLadder.SnapMaxToLadder(Math.Max(Math.Abs(dataMin), Math.Abs(dataMax)));
        // Polarity is matched exactly, so any other text gets symmetric bounds. For example, data
        // -3.2..2.7 snaps 3.2 to 4, giving (-4, 4).
        switch (polarity)
        {
            case "Positive":
                return (0.0, snapped);
            case "Negative":
                return (-snapped, 0.0);
            default:
                return (-snapped, snapped);
        }
    }
}
