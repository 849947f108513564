/*
 * Smooths and compares voltage-current traces for the tester. Two averagers smooth incoming
 * readings: one works over scalar values and restarts on a step, the other over the per-message
 * means of raw ADC0 and ADC1 sample arrays. The sampling table gives the window sizes for each
 * test frequency. Signature matching checks each segment of a golden trace for a nearby tested
 * point, and a binary search over the tolerance radius turns that yes/no check into a single match
 * value. Other helpers take the shoelace area of a closed trace and rescale a trace into a
 * 100-unit box. Only the averagers keep state between calls; every other helper works from its
 * arguments alone.
 */
using System;
using System.Collections.Generic;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Rolling average with stepped-signal reset.
/// <para>
/// Windows the last <c>window</c> values. When the incoming value deviates from
/// the immediately prior sample by more than the reset threshold, the average
/// restarts at the new value. Stepped outputs then settle without smearing the
/// previous plateau.
/// </para>
/// </summary>
public sealed class WelvalixRollingAverage
{
    /// <summary>
    /// Window size, at least 1 because the constructor clamps it.
    /// </summary>
    private readonly int _window;
    private readonly double _resetThreshold;
    /// <summary>
    /// Running sum of the queued samples, kept in step with _samples so Add returns the mean
    /// without summing the queue again.
    /// </summary>
    private double _sum;
    /// <summary>
    /// _last holds the previous raw input, not the average; _hasLast stops the first sample from
    /// being compared against the default 0.
    /// </summary>
    private double _last;
    private bool _hasLast;
    private readonly Queue<double> _samples = new();

    public WelvalixRollingAverage(int window, double resetThreshold)
    {
        _window = Math.Max(1, window);
        _resetThreshold = resetThreshold;
    }

    public int Count => _samples.Count;

    public double Add(double value)
    {
        // The step test compares with the previous raw value, not the current mean. Example with
        // window 3 and threshold 1: adding 5 then 5.5 returns 5.25; adding 10 next differs by 4.5,
        // so the queue empties and the result is 10.
        if (_hasLast && Math.Abs(value - _last) > _resetThreshold)
        {
            _samples.Clear();
            _sum = 0;
        }
        _last = value;
        _hasLast = true;

        _samples.Enqueue(value);
        _sum += value;
        // Drops the oldest values until at most _window remain, taking each one off the sum as it
        // leaves.
        while (_samples.Count > _window)
        {
            _sum -= _samples.Dequeue();
        }
        // The queue always holds at least the value just added, so this division never sees zero.
        return _sum / _samples.Count;
    }

    /// <summary>
    /// Clearing _hasLast makes the next Add skip the step test, as on a fresh instance.
    /// </summary>
    public void Reset()
    {
        _samples.Clear();
        _sum = 0;
        _hasLast = false;
    }
}

/// <summary>
/// Fixed-window average of the per-message mean of raw ADC0 / ADC1 samples.
/// </summary>
public sealed class WelvalixRollingRawCountAverager
{
    private readonly int _window;
    /// <summary>
    /// _adc0Means and _adc1Means form a ring buffer of per-message means. _head is the next slot to overwrite and
    /// _count is the number of filled slots, capped at _window.
    /// </summary>
    private readonly double[] _adc0Means;
    private readonly double[] _adc1Means;
    private int _count;
    private int _head;
    /// <summary>
    /// All ring-buffer state is read and written under _gate, so Add, Reset and Current can be
    /// called from different threads.
    /// </summary>
    private readonly object _gate = new();

    public WelvalixRollingRawCountAverager(int window)
    {
        _window = window < 1 ? 1 : window;
        _adc0Means = new double[_window];
        _adc1Means = new double[_window];
    }

    public void Reset()
    {
        lock (_gate)
        {
            // Old means stay in the arrays but are ignored, since Current reads only the first
            // _count slots and Add writes again from slot 0.
            _count = 0;
            _head = 0;
        }
    }

    public void Add(WelvalixRawSamples? raw)
    {
        // Means are computed outside the lock; a null message or a missing or empty array counts
        // as a mean of 0.
        var mean0 = Mean(raw?.RawAdc0);
        var mean1 = Mean(raw?.RawAdc1);
        lock (_gate)
        {
            _adc0Means[_head] = mean0;
            _adc1Means[_head] = mean1;
            // Wraps to slot 0 after the last slot, so once the buffer is full each Add replaces
            // the oldest mean.
            _head = (_head + 1) % _window;
            if (_count < _window)
            {
                _count++;
            }
        }
    }

    public WelvalixRawCountSample Current
    {
        get
        {
            lock (_gate)
            {
                if (_count == 0)
                {
                    // An empty buffer reports zeros with a count of 0.
                    return new WelvalixRawCountSample(0, 0, 0);
                }
                double s0 = 0, s1 = 0;
                // Summing slots 0 to _count-1 is correct before the buffer fills because writes
                // start at slot 0, and once it is full every slot is live. Example with window 3:
                // adding means 2, 4, 6, 8 leaves slots 8, 4, 6 and a result of 6.
                for (var i = 0; i < _count; i++)
                {
                    s0 += _adc0Means[i];
                    s1 += _adc1Means[i];
                }
                return new WelvalixRawCountSample(s0 / _count, s1 / _count, _count);
            }
        }
    }

    private static double Mean(double[]? values)
    {
        if (values == null || values.Length == 0)
        {
            return 0;
        }
        double sum = 0;
        for (var i = 0; i < values.Length; i++)
        {
            sum += values[i];
        }
        return sum / values.Length;
    }
}

/// <summary>
/// Settle / line counts per frequency.
/// </summary>
public static class WelvalixSamplingTable
{
    /// <summary>
    /// Returns 64 for every frequency; the argument is ignored.
    /// </summary>
    public static int SampleSize(Models.WelvalixTestFrequency _) => 64;

    /// <summary>
    /// Rolling window is <c>SamplesPerPoint × CyclesPerMessage</c>.
    /// </summary>
    public static int SamplesPerPoint(Models.WelvalixTestFrequency freq) => freq switch
    {
        Models.WelvalixTestFrequency.Hz10 => 100,
        Models.WelvalixTestFrequency.Hz20 => 50,
        Models.WelvalixTestFrequency.Hz50 => 20,
        Models.WelvalixTestFrequency.Hz100 => 10,
        Models.WelvalixTestFrequency.Hz200 => 5,
        Models.WelvalixTestFrequency.Hz500 => 2,
        Models.WelvalixTestFrequency.Hz1000 => 1,
        _ => 10,
    };

    public static int CyclesPerMessage(Models.WelvalixTestFrequency freq) => freq switch
    {
        Models.WelvalixTestFrequency.Hz10 => 1,
        Models.WelvalixTestFrequency.Hz20 => 2,
        Models.WelvalixTestFrequency.Hz50 => 4,
        Models.WelvalixTestFrequency.Hz100 => 8,
        Models.WelvalixTestFrequency.Hz200 => 16,
        Models.WelvalixTestFrequency.Hz500 => 40,
        Models.WelvalixTestFrequency.Hz1000 => 80,
        _ => 8,
    };

    /// <summary>
    /// Product of the two tables. Hz10 and Hz20 give 100, every other listed frequency gives 80,
    /// and an unlisted value falls back to 10 × 8 = 80.
    /// </summary>
    public static int AveragerFor(Models.WelvalixTestFrequency freq) =>
        SamplesPerPoint(freq) * CyclesPerMessage(freq);
}

/// <summary>
/// Golden vs test Lissajous comparison.
///
/// A golden segment AB is matched by a test point C when C lies within
/// <c>rad</c> of A or of B, or when C projects onto the segment and its
/// distance to it (the height of triangle ABC, twice its area over AB)
/// is within <c>rad</c>.
///
/// The check is intentionally asymmetric: it iterates segments of the golden
/// signature and looks for a test point near each segment.
/// </summary>
public static class WelvalixSignatureMatch
{
    /// <summary>
    /// Replaces a zero distance or length so the law-of-cosines divisions below never divide by
    /// zero.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// Works from three distances: da from C to A, db from C to B, and the segment length c.
    /// Example: A=(0,0), B=(10,0), C=(5,2) and rad=3 give da=db≈5.39 and c=10. Both end angles are
    /// acute and the height 2 is within 3, so the result is true.
    /// </summary>
    public static bool IsPointWithinSegmentTolerance(
        double x1, double y1, double x2, double y2, double rad, double x3, double y3)
    {
        // Focus point A — test point vs first golden point.
        double da = Math.Sqrt((x1 - x3) * (x1 - x3) + (y1 - y3) * (y1 - y3));
        if (da == 0) da = Eps;
        if (da <= rad) return true;

        // Focus point B — test point vs second golden point.
        double db = Math.Sqrt((x2 - x3) * (x2 - x3) + (y2 - y3) * (y2 - y3));
        if (db == 0) db = Eps;
        if (db <= rad) return true;

        // Segment AB — angle / area condition.
        double c = Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
        if (c == 0) c = Eps;
        // c1 is the angle at B and c2 the angle at A. If either is obtuse, C projects outside AB,
        // and because both end checks have already failed the point is rejected. Clamp keeps
        // rounding error from pushing the cosine outside the Acos domain, which would give NaN.
        double c1 = Math.Acos(Math.Clamp((db * db + c * c - da * da) / (2 * db * c), -1, 1));
        if (c1 > Math.PI / 2) return false;
        double c2 = Math.Acos(Math.Clamp((da * da + c * c - db * db) / (2 * da * c), -1, 1));
        if (c2 > Math.PI / 2) return false;
        // c3 is the angle at C. Half of da·db·sin(c3) is the triangle area, and twice that area
        // over c is the distance from C to line AB.
        double c3 = Math.Acos(Math.Clamp((da * da + db * db - c * c) / (2 * da * db), -1, 1));
        double area = da * db * Math.Sin(c3) / 2.0;
        return (2 * area / c) <= rad;
    }

    /// <summary>
    /// Outer-loop check — every segment of the golden signature must have at
    /// least one matching test point.
    /// </summary>
    public static bool AreAllGoldenSegmentsMatched(SignatureCapture golden, SignatureCapture dut, double rad)
    {
        // All four arrays must share the length n because golden and tested points are indexed
        // together; an empty golden trace never matches.
        var n = golden.Voltages.Length;
        if (n == 0)
        {
            return false;
        }
        if (golden.Currents.Length != n)
        {
            return false;
        }
        if (dut.Voltages.Length != n)
        {
            return false;
        }
        if (dut.Currents.Length != n)
        {
            return false;
        }

        for (var i = 0; i < n; i++)
        {
            // Wrapping j to 0 closes the trace, so the last golden point joins back to the first
            // and n segments are checked.
            var j = (i + 1) % n;
            var x1 = golden.Voltages[i];
            var y1 = golden.Currents[i];
            var x2 = golden.Voltages[j];
            var y2 = golden.Currents[j];

            var matched = false;
            // Any tested point can match a segment, not only the one at the same index, so the
            // nested loops make up to n × n distance checks.
            for (var k = 0; k < n; k++)
            {
                if (IsPointWithinSegmentTolerance(x1, y1, x2, y2, rad, dut.Voltages[k], dut.Currents[k]))
                {
                    matched = true;
                    break;
                }
            }
            if (!matched)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Binary search for the match radius: start at 10, halve the step on
    /// each of 16 iterations, shrinking the radius while all segments match
    /// and growing it otherwise.
    /// </summary>
    public static double BinarySearchMatchValue(SignatureCapture golden, SignatureCapture dut)
    {
        // Steps run 5, 2.5, 1.25 and so on down to 10/65536, so the result stays strictly between
        // 0 and 20. If every radius matches, the result ends near 0.00015; if none does, it ends
        // near 19.9998. A smaller result means the tested trace follows the golden one more
        // tightly.
        var rad = 10.0;
        var increment = 10.0;
        for (var i = 0; i < 16; i++)
        {
            var matched = AreAllGoldenSegmentsMatched(golden, dut, rad);
            increment /= 2.0;
            if (matched)
            {
                rad -= increment;
            }
            else
            {
                rad += increment;
            }
        }
        return rad;
    }
}

/// <summary>
/// Shoelace area of the *closed* Lissajous trace.
/// </summary>
public static class WelvalixSignatureOpenness
{
    public static double LoopArea(SignatureCapture sig) => LoopArea(sig.Voltages, sig.Currents);

    /// <summary>
    /// Returns 0 for null arrays, fewer than three points, or arrays of different lengths. Example:
    /// the unit square (0,0), (1,0), (1,1), (0,1) sums to 2, giving an area of 1. Math.Abs makes
    /// the result the same in either traversal direction.
    /// </summary>
    public static double LoopArea(double[] voltages, double[] currents)
    {
        if (voltages == null || currents == null)
        {
            return 0;
        }
        var n = voltages.Length;
        if (n < 3 || currents.Length != n)
        {
            return 0;
        }
        double sum = 0;
        for (var i = 0; i < n; i++)
        {
            // Wrapping j to 0 adds the closing edge from the last point back to the first.
            var j = (i + 1) % n;
            sum += voltages[i] * currents[j] - voltages[j] * currents[i];
        }
        return Math.Abs(sum) * 0.5;
    }
}

/// <summary>
/// Plot rescaler to a canonical 100-unit box. Scales raw engineering-unit
/// Lissajous coordinates by the capture's test voltage and resistance, so
/// captures taken at different settings can be overlaid.
/// </summary>
public static class WelvalixSignatureScaler
{
    /// <summary>
    /// Scale <paramref name="raw"/> to the 100-unit box.
    /// Returns a new <see cref="SignatureCapture"/> with rescaled arrays and the
    /// voltage, resistance, frequency, mux channel and timestamp copied over.
    /// </summary>
    public static SignatureCapture ToHundredBox(SignatureCapture raw)
    {
        // almostZero is the test voltage enum value divided by 1000.
        double almostZero = (int)raw.TestVoltage / 1000.0;
        // Both settings are read as their enum integer values. If either is zero or negative, the
        // same instance comes back unscaled, so callers cannot assume they get a copy.
        double trueResistance = (int)raw.Resistance;
        if (almostZero <= 0 || trueResistance <= 0)
        {
            return raw;
        }

        // Voltages are scaled by 100/V and currents by 100·R/V, so a voltage of V and a current of
        // V/R both map to 100. Example with integer values 5000 and 1000: V=5, R=1000, xFactor=20
        // and yFactor=20000, so 5 becomes 100 and 0.005 becomes 100.
        double rxRatio = almostZero / trueResistance;
        double xFactor = 100.0 / almostZero;
        double yFactor = 100.0 / rxRatio;

        var scaledV = new double[raw.Voltages.Length];
        for (var i = 0; i < scaledV.Length; i++)
        {
            scaledV[i] = raw.Voltages[i] * xFactor;
        }
        var scaledI = new double[raw.Currents.Length];
        for (var i = 0; i < scaledI.Length; i++)
        {
            scaledI[i] = raw.Currents[i] * yFactor;
        }

        // Activity and StableCount are not carried over and take the class defaults.
        return new SignatureCapture
        {
            Voltages = scaledV,
            Currents = scaledI,
            TestVoltage = raw.TestVoltage,
            Resistance = raw.Resistance,
            Frequency = raw.Frequency,
            MuxChannel = raw.MuxChannel,
            Timestamp = raw.Timestamp,
        };
    }
}

/// <summary>
/// Per-pin threshold lookup with fallback to a global default.
/// </summary>
public static class WelvalixThresholdResolver
{
    /// <summary>
    /// Resolve the settle cycles: per-pin override when present,
    /// else <paramref name="globalDefault"/>.
    /// </summary>
    public static int ResolveSettleCycles(int? perPinOverride, int globalDefault)
        => perPinOverride ?? globalDefault;

    /// <summary>
    /// Resolve the Match-test tolerance percentage: per-pin override when
    /// present, else <paramref name="globalDefault"/>.
    /// </summary>
    public static double ResolveMatchPercent(double? perPinOverride, double globalDefault)
        => perPinOverride ?? globalDefault;
}
