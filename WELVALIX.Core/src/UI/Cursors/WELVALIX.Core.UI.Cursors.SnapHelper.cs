/*
 * Snaps a cursor's X to the closest sample X across all traces, but only when that sample lies
 * within a pixel threshold on screen; otherwise, and for no traces or a zero-width range, the
 * cursor stays where it was.
 */
namespace WELVALIX.Core.UI.Cursors;

public static class CursorSnapHelper
{
    public static double SnapToNearestSample(
        double cursorX,
        IReadOnlyList<(double[] Xs, double[] Ys)> traces,
        double dataMin,
        double dataMax,
        double plotWidthPx,
        int thresholdPx)
    {
        if (traces.Count == 0)
        {
            return cursorX;
        }

        var dataXSpan = dataMax - dataMin;
        if (dataXSpan <= 0 || plotWidthPx <= 0)
        {
            return cursorX;
        }

        var pxPerData = plotWidthPx / dataXSpan;
        // Converts the pixel threshold to data units: with a data span of 10 over 500 px,
        // pxPerData is 50, so a 5 px threshold becomes 0.1 data units.
        var thresholdData = thresholdPx / pxPerData;
        const double epsilon = 1e-12;

        var bestDelta = double.PositiveInfinity;
        var bestSample = cursorX;

        foreach (var (xs, _) in traces)
        {
            foreach (var sample in xs)
            {
                var delta = Math.Abs(sample - cursorX);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    bestSample = sample;
                }
            }
        }

        return bestDelta <= thresholdData + epsilon ? bestSample : cursorX;
    }
}
