/*
 * Turns each curve's sampled X / Y arrays into one read-out row by linear interpolation against
 * whichever of the four reference lines are set. Build walks the curves in ascending step order.
 * For each curve it calls InterpolateYAtX for the vertical Xa / Xb lines and InterpolateXAtY for
 * the horizontal Ya / Yb lines, then derives the differences, Hfe and, optionally, Va from those
 * results. No state is kept between calls, and the interpolators only read the trace arrays.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Builds <see cref="KeyLRowData"/> rows from a set of N-curve traces plus the optional Xa /
/// Xb / Ya / Yb reference lines. Pure-function — no UI dependencies.
///
/// Algorithm per curve:
///   1. For Xa (if non-null): walk consecutive (X, Y) pairs, find the segment that
///      contains Xa, interpolate Y at Xa via linear interpolation.
///   2. For Xb (if non-null): same, but for Xb.
///   3. For Ya (if non-null): walk segments, find the one where the segment's Y range
///      brackets Ya, interpolate X at Ya.
///   4. For Yb (if non-null): same, but for Yb.
///   5. Derived: the Y difference between Xb and Xa and the X difference between Yb and Ya,
///      each when both values are populated.
///
/// The interpolation takes the FIRST segment that brackets the target value, not the last.
/// </summary>
public static class KeyLRowDataBuilder
{
    /// <summary>
    /// Per-curve X / Y arrays, passed separately so the helper does not depend on the
    /// tracer's point types.
    /// </summary>
    public sealed record TraceData(double[] X, double[] Y);

    /// <summary>
    /// Build the row list. Returns one <see cref="KeyLRowData"/> per curve in
    /// <paramref name="traces"/>, sorted by Step ascending. Returns an empty list when
    /// <paramref name="traces"/> or <paramref name="palette"/> is empty.
    /// </summary>
    public static IReadOnlyList<KeyLRowData> Build(
        IReadOnlyDictionary<int, TraceData> traces,
        double? xa,
        double? xb,
        double? ya,
        double? yb,
        IReadOnlyList<string> palette,
        Func<int, string> labelForStep,
        Func<int, double?>? ibForStep = null,
        bool computeVa = false)
    {
        if (traces.Count == 0 || palette.Count == 0)
            return Array.Empty<KeyLRowData>();

        var rows = new List<KeyLRowData>(traces.Count);
        // The keys are copied and sorted so the row order never depends on the dictionary's
        // enumeration order.
        var sortedKeys = new List<int>(traces.Keys);
        sortedKeys.Sort();

        foreach (var step in sortedKeys)
        {
            var trace = traces[step];

            // ya_at_xa and yb_at_xb hold the curve's Y at the Xa and Xb lines, and xa_at_ya and
            // xb_at_yb hold its X at the Ya and Yb lines. An unset line and a line that misses the
            // curve both leave the value null.
            double? ya_at_xa = xa is double xaV ? InterpolateYAtX(trace, xaV) : null;
            double? yb_at_xb = xb is double xbV ? InterpolateYAtX(trace, xbV) : null;
            double? xa_at_ya = ya is double yaV ? InterpolateXAtY(trace, yaV) : null;
            double? xb_at_yb = yb is double ybV ? InterpolateXAtY(trace, ybV) : null;

            // Y difference between the curve values at the Xa and Xb vertical lines.
            double? xaMinusXbY = ya_at_xa;
            double? xbMinusXaY = yb_at_xb;
            // Example: a Y of 12.5 at Xa and 20 at Xb gives 7.5. If either side is null, the
            // difference stays null.
            double? deltaY = (xaMinusXbY is double yA && xbMinusXaY is double yB) ? yB - yA : null;

            // X difference between the curve values at the Ya and Yb horizontal lines.
            double? xaAtYa = xa_at_ya;
            double? xbAtYb = xb_at_yb;
            double? deltaX = (xaAtYa is double xA && xbAtYb is double xB) ? xB - xA : null;

            // Hfe — derived from the curve value at Xa and the curve's Ib; null when the
            // host doesn't pass an Ib resolver.
            double? hfe = ibForStep is null ? null
                : HfeCalculator.Compute(ya_at_xa, ibForStep(step));

            // Va — only computed when the host asks for it (computeVa: true) and both
            // X reference lines hit the curve.
            double? va = null;
            // Va needs both X line positions and both interpolated Y values, so a single missing
            // line skips it.
            if (computeVa && xa is double xaForVa && xb is double xbForVa && ya_at_xa is double yAtXa && yb_at_xb is double yAtXb)
            {
                // The Y rise and the X-line spacing go to CurveTracerCalcs. A NaN from either call
                // leaves Va null instead of storing NaN in the row.
                double go = CurveTracerCalcs.CalculateGO(yAtXb - yAtXa, xbForVa - xaForVa);
                if (!double.IsNaN(go))
                {
                    double vaCandidate = CurveTracerCalcs.CalculateVA(yAtXa, go, xaForVa);
                    if (!double.IsNaN(vaCandidate))
                        va = vaCandidate;
                }
            }

            // Colour wraps by step: with a 4-entry palette, step 5 takes palette[1]. A null label
            // becomes an empty string.
            rows.Add(new KeyLRowData(
                Step: step,
                ColourHex: palette[step % palette.Count],
                Label: labelForStep(step) ?? "",
                Xa: ya_at_xa,
                Xb: yb_at_xb,
                XbMinusXa: deltaY,
                Ya: xa_at_ya,
                Yb: xb_at_yb,
                YbMinusYa: deltaX,
                Hfe: hfe,
                Va: va));
        }

        return rows;
    }

    /// <summary>
    /// Linear interpolation of Y at a target X. Walks consecutive (X, Y) pairs and
    /// returns the Y of the first segment whose X range brackets <paramref name="targetX"/>.
    /// Returns null when the trace is too sparse or the target X sits outside the curve's
    /// X range entirely.
    ///
    /// A vertical segment (equal X) that brackets the target returns its first Y value.
    /// </summary>
    private static double? InterpolateYAtX(TraceData trace, double targetX)
    {
        // At least two points are needed to form a segment.
        if (trace.X.Length < 2 || trace.Y.Length < 2)
            return null;

        for (int i = 0; i < trace.X.Length - 1; i++)
        {
            double x0 = trace.X[i];
            double x1 = trace.X[i + 1];
            double y0 = trace.Y[i];
            double y1 = trace.Y[i + 1];

            // Both orientations are tested, so segments running right-to-left also match. The ends
            // are inclusive, so a target on a shared point is taken by the earlier segment.
            bool bracketsTarget =
                (x0 <= targetX && targetX <= x1) ||
                (x1 <= targetX && targetX <= x0);

            if (!bracketsTarget) continue;

            // Returning early here avoids dividing by zero on a vertical segment.
            if (x1 == x0) return y0;
            // Example: for X 0→2 and Y 10→20 with a target of 0.5, t = 0.25 and the result is
            // 12.5.
            double t = (targetX - x0) / (x1 - x0);
            return y0 + t * (y1 - y0);
        }
        // This is reached when no segment brackets the target, including when the target is NaN,
        // since every comparison with NaN is false.
        return null;
    }

    /// <summary>Linear interpolation of X at a target Y. Mirror of <see cref="InterpolateYAtX"/>.</summary>
    private static double? InterpolateXAtY(TraceData trace, double targetY)
    {
        if (trace.X.Length < 2 || trace.Y.Length < 2)
            return null;

        for (int i = 0; i < trace.Y.Length - 1; i++)
        {
            double y0 = trace.Y[i];
            double y1 = trace.Y[i + 1];
            double x0 = trace.X[i];
            double x1 = trace.X[i + 1];

            bool bracketsTarget =
                (y0 <= targetY && targetY <= y1) ||
                (y1 <= targetY && targetY <= y0);

            if (!bracketsTarget) continue;

            // On a flat segment the first point's X is returned, which avoids a zero divisor.
            if (y1 == y0) return x0;
            double t = (targetY - y0) / (y1 - y0);
            return x0 + t * (x1 - x0);
        }
        return null;
    }
}
