/*
 * Rebuilds a SweepTraceCollator from stored parametric curves by clearing it and replaying every
 * point through OnProgress, curve by curve, in list order.
 */
using System;
using System.Collections.Generic;
using WELVALIX.Core.Recording;

namespace WELVALIX.Core.UI;

/// <summary>
/// Paired-parametric-sweep aggregator. Clears the supplied
/// <see cref="SweepTraceCollator"/> and feeds it every (x, y) point of each
/// series' curve, in order, so the collator can split the points into sweeps.
/// Points beyond the shorter of a curve's X / Y arrays are ignored.
/// </summary>
public static class ParametricSweepCollator
{
    public static void Fill(SweepTraceCollator collator, IReadOnlyList<MultiTraceBufferStore.ParametricCurve> curves)
    {
        // Clear runs before any point is fed, so it is called even for an empty curve list.
        collator.Clear();
        foreach (var curve in curves)
        {
            // A curve with 5 X values and 3 Y values feeds 3 points.
            var n = Math.Min(curve.X.Length, curve.Y.Length);
            for (var i = 0; i < n; i++)
            {
                collator.OnProgress(curve.Series, curve.X[i], curve.Y[i]);
            }
        }
    }
}
