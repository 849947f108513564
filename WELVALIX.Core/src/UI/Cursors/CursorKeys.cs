/*
 * Turns arrow-key presses into cursor nudges and applies them. The dispatcher decides which cursor
 * moves and by how much. The caller then passes the X step to the sample nudger or the Y fraction
 * to the axis-span nudger. X cursors move by whole samples after snapping to the nearest recorded
 * point, while Y cursors move by a share of the axis span. No state is kept; the last active
 * cursor comes in on each call.
 */
namespace WELVALIX.Core.UI.Cursors;

/// <summary>
/// Single nudge instruction returned by <see cref="CursorKeyDispatcher.Map"/>.
///
/// - X-cursor (AX / BX): <c>XSamples</c> is the sample-step delta (+1 / −1, ×10 with Shift).
///                      <c>YFraction</c> is 0.0.
/// - Y-cursor (AY / BY): <c>YFraction</c> is the y-axis fraction step (0.01 / 0.1, signed by up/down).
///                      <c>XSamples</c> is 0.
/// </summary>
public readonly record struct CursorKeyNudge(CursorId Cursor, int XSamples, double YFraction);

/// <summary>
/// Pure mapper from (key, shift, lastActive) → nudge instruction.
///
/// Routing table:
///   lastActive = AX or BX → arrow keys drive X via sample-step nudging
///   lastActive = AY or BY → arrow keys drive Y via fractional nudging (Shift = ×10)
///   lastActive = null (no cursor placed) → no nudge is emitted, returns null.
/// </summary>
public static class CursorKeyDispatcher
{
    /// <summary>
    /// Maps a key event to a nudge instruction.
    ///
    /// Returns <c>null</c> when:
    ///   • lastActive == null (no cursor placed)
    ///   • key is not a recognized nudge key
    ///   • lastActive does not match the axis the key targets (e.g. Left with AY)
    /// </summary>
    public static CursorKeyNudge? Map(CursorKey key, bool shift, CursorId? lastActive)
    {
        // With no cursor placed there is nothing to move, whatever the key.
        if (lastActive is null)
            return null;

        // Shift scales both steps by ten: one sample becomes ten, and 1% of the axis span becomes
        // 10%.
        int xStep = shift ? 10 : 1;
        double yStep = shift ? 0.1 : 0.01;

        bool isXCursor = lastActive.Value is CursorId.XA or CursorId.XB;
        bool isYCursor = lastActive.Value is CursorId.YA or CursorId.YB;

        // Left/Right only move AX or BX and Up/Down only AY or BY; a mismatched pair breaks out to
        // the final null, so a Y cursor never moves sideways.
        switch (key)
        {
            case CursorKey.Left:
                if (isXCursor)
                    return new CursorKeyNudge(lastActive.Value, -xStep, 0);
                break;
            case CursorKey.Right:
                if (isXCursor)
                    return new CursorKeyNudge(lastActive.Value, xStep, 0);
                break;
            case CursorKey.Up:
                if (isYCursor)
                    return new CursorKeyNudge(lastActive.Value, 0, yStep);
                break;
            case CursorKey.Down:
                if (isYCursor)
                    return new CursorKeyNudge(lastActive.Value, 0, -yStep);
                break;
        }

        return null;
    }
}

/// <summary>
/// X-cursor sample-step nudger. Used by the UI to advance the cursor by N samples
/// from its current position, clamping to the trace ends.
/// </summary>
public static class CursorNudgeHelper
{
    /// <summary>
    /// Returns the X value of the trace point that is <c>direction</c> sample steps away
    /// from the X value closest to <paramref name="currentX"/>, with the index clamped to [0, n-1].
    ///
    /// Examples:
    ///   xs = [10,20,30,40,50], currentX = 30, direction = +1 → 40
    ///   xs = [10,20,30,40,50], currentX = 50, direction = +1 → 50 (clamped to last)
    ///   xs = [10,20,30,40,50], currentX = 10, direction = -5 → 10 (clamped to first)
    /// </summary>
    public static double NudgeXBySample(double currentX, double[] xs, int direction)
    {
        if (xs.Length == 0) return currentX;
        // A single point is the only place an X cursor can sit, so it snaps there whatever the
        // direction.
        if (xs.Length == 1) return xs[0];

        // Locate the sample whose X is closest to the current cursor X.
        int currentIdx = 0;
        double best = double.PositiveInfinity;
        for (int i = 0; i < xs.Length; i++)
        {
            double dist = Math.Abs(xs[i] - currentX);
            // Strict less-than keeps the first of two equally close samples: for xs [10,20,30] and
            // currentX 15 the search starts from 10, so +1 gives 20. A NaN currentX never wins,
            // leaving index 0.
            if (dist < best) { best = dist; currentIdx = i; }
        }

        // Steps by array index, so one sample right means the next element, which is the next
        // larger X only when xs is ascending.
        int targetIdx = Math.Clamp(currentIdx + direction, 0, xs.Length - 1);
        return xs[targetIdx];
    }

    /// <summary>
    /// Returns the Y value displaced from the current cursor Y by
    /// <c>fraction × (axisMax − axisMin)</c>. A zero-width axis leaves the value unchanged.
    /// </summary>
    public static double NudgeYByFraction(double currentY, double axisMin, double axisMax, double fraction)
    {
        double range = axisMax - axisMin;
        if (range == 0) return currentY;
        // The sign of the step follows axisMax − axisMin: on an axis from 0 to 5 a fraction of
        // 0.01 adds 0.05, while an axis with min above max turns Up into a downward move. The
        // result is not clamped to the axis.
        double scale = range * fraction;
        return currentY + scale;
    }
}
