/*
 * Shrinks a time-ordered trace for drawing by splitting its time span into equal-width buckets and
 * keeping, per bucket, the samples with the lowest and highest value. Decimate makes one forward
 * pass with a cursor shared across buckets, so each sample is read once and the output stays in
 * time order. Short inputs come back as the same arrays, and inputs whose times are all equal
 * collapse to their global extremes.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Decimates a (t, v) trace into a bounded number of points by preserving
/// the per-bucket minimum and maximum values.
/// </summary>
/// <remarks>
/// <para>
/// The decimator is generic over any pair of monotonic-time/value arrays —
/// it knows nothing about measurements. The caller owns the source arrays.
/// </para>
/// <para>
/// Why min+max pairs and not simple sampling: a real measurement trace
/// often has narrow spikes that a strided sample would miss. Keeping the
/// local extrema per bucket preserves the visual character of the trace
/// even at high compression ratios — at the cost of doubling the output
/// point count per bucket.
/// </para>
/// </remarks>
public static class MinMaxEnvelopeDecimator
{
    /// <summary>
    /// Decimate <paramref name="t"/> / <paramref name="v"/> to at most
    /// <paramref name="maxOutputPoints"/> output pairs.
    /// </summary>
    /// <param name="t">Monotonic-increasing time array (any units).</param>
    /// <param name="v">Value array — index <c>i</c> corresponds to time <c>t[i]</c>.</param>
    /// <param name="maxOutputPoints">
    /// Maximum number of output points. The actual output may be smaller
    /// (empty or degenerate buckets) and will never exceed this bound.
    /// </param>
    /// <returns>
    /// A tuple of decimated (time, value) arrays. When the input fits within
    /// <paramref name="maxOutputPoints"/> the input arrays themselves are
    /// returned — caller treats them as immutable snapshots.
    /// </returns>
    public static (double[] time, double[] value) Decimate(double[] t, double[] v, int maxOutputPoints)
    {
        if (t == null || v == null || t.Length == 0 || v.Length == 0)
        {
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        // Only the index range both arrays cover is bucketed, so the tail of the longer array is
        // ignored on those paths.
        var n = Math.Min(t.Length, v.Length);

        // The comparison uses n, so a 500-point trace with a limit of 1000 returns the original
        // array references, and later writes to them also change the result.
        if (n <= maxOutputPoints)
        {
            return (t, v);                      // identity — caller can use t/v directly
        }

        if (maxOutputPoints <= 0)
        {
            // Defensive — can't produce any output within the requested bound.
            return (Array.Empty<double>(), Array.Empty<double>());
        }

        // Two output points per bucket (min, max). Bucket count is therefore
        // maxOutputPoints / 2; we round down so total output never exceeds
        // maxOutputPoints.
        var bucketCount = Math.Max(1, maxOutputPoints / 2);

        var t0   = t[0];
        var span = t[n - 1] - t0;

        // A zero or negative span would give a bucket width of zero or less, so this branch makes
        // one scan for the extreme values instead.
        if (span <= 0.0)
        {
            // Degenerate: all samples share the same time. Emit global min + max.
            var minIdx = 0;
            var maxIdx = 0;
            for (var i = 1; i < n; i++)
            {
                if (v[i] < v[minIdx]) minIdx = i;
                if (v[i] > v[maxIdx]) maxIdx = i;
            }

            if (minIdx == maxIdx || maxOutputPoints < 2)
            {
                return (new[] { t[minIdx] }, new[] { v[minIdx] });
            }

            // The two points are emitted in index order, not min-then-max, so they keep the
            // input's order.
            var lo = Math.Min(minIdx, maxIdx);
            var hi = Math.Max(minIdx, maxIdx);
            return (new[] { t[lo], t[hi] }, new[] { v[lo], v[hi] });
        }

        // For example, times from 0 to 10 with maxOutputPoints 10 give 5 buckets, each 2.0 wide:
        // [0,2), [2,4), [4,6), [6,8), and a last bucket that takes everything from 8 on.
        var bucketSize = span / bucketCount;
        var outT = new List<double>(maxOutputPoints);
        var outV = new List<double>(maxOutputPoints);

        var cursor = 0;
        for (var b = 0; b < bucketCount; b++)
        {
            var bucketStart = t0 + (b * bucketSize);
            // The last bucket has no upper bound, so the final sample at t0 + span is kept even
            // when rounding makes bucketCount * bucketSize fall short of the span.
            var bucketEnd   = b == bucketCount - 1
                ? double.PositiveInfinity
                : t0 + ((b + 1) * bucketSize);

            var minIdx = -1;
            var maxIdx = -1;
            // The cursor is not reset between buckets, which relies on t ascending. A sample
            // earlier than the current bucket start is stepped over rather than placed in an
            // earlier bucket.
            while (cursor < n && t[cursor] < bucketEnd)
            {
                // Samples before the bucket start are skipped.
                if (t[cursor] < bucketStart)
                {
                    cursor++;
                    continue;
                }

                if (minIdx < 0 || v[cursor] < v[minIdx]) minIdx = cursor;
                if (maxIdx < 0 || v[cursor] > v[maxIdx]) maxIdx = cursor;
                cursor++;
            }

            // A time gap wider than a bucket leaves that bucket with no samples, and it adds
            // nothing to the output.
            if (minIdx < 0) continue;       // empty bucket — skip

            // A bucket with one sample, or whose extremes fall on the same sample, contributes a
            // single point, as does every bucket when the bound allows only one point.
            if (minIdx == maxIdx || maxOutputPoints < 2)
            {
                outT.Add(t[minIdx]);
                outV.Add(v[minIdx]);
                continue;
            }

            var first  = Math.Min(minIdx, maxIdx);
            var second = Math.Max(minIdx, maxIdx);
            outT.Add(t[first]);
            outV.Add(v[first]);
            outT.Add(t[second]);
            outV.Add(v[second]);
        }

        return (outT.ToArray(), outV.ToArray());
    }
}
