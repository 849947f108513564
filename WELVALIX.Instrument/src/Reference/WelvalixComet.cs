/*
 * Computes the signed enclosed area of a sampled closed loop and takes its winding direction from
 * the sign. Spin divides that area by the loop's bounding-box area, so the threshold does not
 * depend on units, and reports flat or thin loops as having no direction.
 */
namespace WELVALIX.Instrument.Reference;

/// <summary>The signed shoelace area and winding of a closed trace. Positive area = counter-clockwise, negative = clockwise.</summary>
public static class WelvalixComet
{
    /// <summary>`0.5·Σ (x[i]·y[i+1] − x[i+1]·y[i])` with index `(i+1) % n`, over the shorter array — positive counter-clockwise.</summary>
    public static double SignedArea(double[] x, double[] y)
    {
        int n = Math.Min(x.Length, y.Length);
        if (n < 3) return 0;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            // The modulo closes the loop by pairing the last sample with the first. For example,
            // points (0,0), (1,0), (0,1) sum to 1, giving area 0.5, counter-clockwise.
            int j = (i + 1) % n;
            sum += x[i] * y[j] - x[j] * y[i];
        }
        return 0.5 * sum;
    }

    /// <summary>The trace's winding: counter-clockwise, clockwise, or none — a degenerate bounding box or an area below <paramref name="minAreaFraction"/> of the bounding box gives none.</summary>
    public static WelvalixCometSpin Spin(double[] x, double[] y, double minAreaFraction = 0.08)
    {
        int n = Math.Min(x.Length, y.Length);
        if (n < 3) return WelvalixCometSpin.None;
        double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            if (x[i] < minX) minX = x[i];
            if (x[i] > maxX) maxX = x[i];
            if (y[i] < minY) minY = y[i];
            if (y[i] > maxY) maxY = y[i];
        }
        double span = (maxX - minX) * (maxY - minY);
        if (span <= 1e-9) return WelvalixCometSpin.None;
        double area = SignedArea(x, y);
        // For example, a loop whose area is 5% of its box falls below the 0.08 default and has no
        // direction.
        if (Math.Abs(area) / span < minAreaFraction) return WelvalixCometSpin.None;
        return area > 0 ? WelvalixCometSpin.CounterClockwise : WelvalixCometSpin.Clockwise;
    }
}
