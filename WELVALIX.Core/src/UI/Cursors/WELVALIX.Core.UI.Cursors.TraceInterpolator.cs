/*
 * Linear interpolation along a sampled trace in either direction, plus the difference and slope
 * between two cursor points.
 */
namespace WELVALIX.Core.UI.Cursors;

public static class CursorTraceInterpolator
{
    public static double? YAtX(double[] xs, double[] ys, double xTarget)
    {
        if (xs.Length < 2 || ys.Length < 2)
            return null;

        for (int i = 0; i < xs.Length - 1; i++)
        {
            var x1 = xs[i];
            var x2 = xs[i + 1];
            // Accepts ascending or descending segments and returns the first match, so a
            // non-monotonic trace yields its earliest crossing, and a target outside every segment
            // gives null. For xs {0,2}, ys {10,20} and xTarget 0.5, t is 0.25 and the result is
            // 12.5.
            if ((xTarget >= x1 && xTarget <= x2) || (xTarget <= x1 && xTarget >= x2))
            {
                var span = x2 - x1;
                // A zero-width segment returns the left sample's value instead of dividing by
                // zero.
                var t = span == 0 ? 0.0 : (xTarget - x1) / span;
                return ys[i] + t * (ys[i + 1] - ys[i]);
            }
        }

        return null;
    }

    /// <summary>
    /// Inverse of <see cref="YAtX"/>: walk consecutive sample pairs and find the first segment
    /// whose Y range straddles <paramref name="yTarget"/>, then linearly interpolate the X.
    /// </summary>
    public static double? XAtY(double[] xs, double[] ys, double yTarget)
    {
        if (xs.Length < 2 || ys.Length < 2)
            return null;

        for (int i = 0; i < ys.Length - 1; i++)
        {
            var y1 = ys[i];
            var y2 = ys[i + 1];
            if ((yTarget >= y1 && yTarget <= y2) || (yTarget <= y1 && yTarget >= y2))
            {
                var span = y2 - y1;
                var t = span == 0 ? 0.0 : (yTarget - y1) / span;
                return xs[i] + t * (xs[i + 1] - xs[i]);
            }
        }

        return null;
    }

    public static SlopeResult Slope(double xa, double ya, double xb, double yb)
    {
        var dx = xb - xa;
        var dy = yb - ya;
        // Ratio is null when both points share the same X.
        return new SlopeResult(dx, dy, dx != 0 ? dy / dx : null);
    }
}

public readonly record struct SlopeResult(double Dx, double Dy, double? Ratio);
