/*
 * DecodePacket returns WelvalixRawSamples as the result for one packet. WelvalixRawCountAverager collects
 * the mean raw counts from those results across threads: the receive thread calls Add, and a
 * caller arms it with Reset, then blocks in WaitAndAverage until enough frames arrive or the
 * timeout passes. All counters are guarded by one lock, and a manual-reset event wakes the waiting
 * caller.
 */
namespace WELVALIX.Instrument.Protocol;

public sealed class WelvalixRawSamples
{
    public bool ChecksumValid { get; set; }
    public ushort House0 { get; set; }
    public ushort House1 { get; set; }
    public ushort House2 { get; set; }
    /// <summary>
    /// Empty by default, so a result that was never filled converts to a zero-length signature.
    /// </summary>
    public double[] Adc0 { get; set; } = Array.Empty<double>();
    public double[] Adc1 { get; set; } = Array.Empty<double>();
    public double[] RawAdc0 { get; set; } = Array.Empty<double>();
    public double[] RawAdc1 { get; set; } = Array.Empty<double>();
}

/// <summary>Mean raw ADC counts over one averaged window, in raw (uncalibrated) packet
/// coords. <see cref="FrameCount"/> = 0 means the window never completed —
/// caller treats as a readback timeout.</summary>
public readonly record struct WelvalixRawCountSample(double Adc0, double Adc1, int FrameCount);

/// <summary>Accumulates per-channel mean raw counts over completed frames and
/// wake-signals a waiting caller when a target count is reached.
/// <see cref="Reset"/> at the start of each arm; the receive thread feeds
/// <see cref="Add"/>.</summary>
public sealed class WelvalixRawCountAverager
{
    private readonly object _gate = new();
    private readonly System.Threading.ManualResetEventSlim _enough = new(false);
    private double _sum0;
    private double _sum1;
    private int _frames;
    /// <summary>
    /// Starts at int.MaxValue so Add cannot signal until WaitAndAverage sets a real target.
    /// </summary>
    private int _target = int.MaxValue;

    public void Reset()
    {
        lock (_gate)
        {
            _sum0 = _sum1 = 0;
            _frames = 0;
            _target = int.MaxValue;
            _enough.Reset();
        }
    }

    public void Add(WelvalixRawSamples? raw)
    {
        // A null result, or empty arrays, adds a mean of 0 and still counts as a frame.
        double m0 = Mean(raw?.RawAdc0);
        double m1 = Mean(raw?.RawAdc1);
        lock (_gate)
        {
            _sum0 += m0;
            _sum1 += m1;
            _frames++;
            if (_frames >= _target) _enough.Set();
        }
    }

    /// <summary>Wait until at least <paramref name="frames"/> frames have been added
    /// (or already were) or <paramref name="timeoutMs"/> elapses, then return the
    /// mean.</summary>
    public WelvalixRawCountSample WaitAndAverage(int frames, int timeoutMs)
    {
        lock (_gate)
        {
            // A request for fewer than one frame becomes one.
            _target = frames < 1 ? 1 : frames;
            // Frames that arrived before the wait count toward the target, so the wait may return
            // at once.
            if (_frames >= _target)
                _enough.Set();
            else
                _enough.Reset();
        }

        // A negative timeout becomes 0, a single check with no wait. The wait's result is ignored:
        // after a timeout the mean covers whatever frames arrived, which can be fewer than
        // requested.
        _enough.Wait(timeoutMs < 0 ? 0 : timeoutMs);

        lock (_gate)
        {
            int frameCount = _frames;
            // No frames gives FrameCount 0, which the caller reads as a timeout.
            return frameCount > 0
                ? new WelvalixRawCountSample(_sum0 / frameCount, _sum1 / frameCount, frameCount)
                : new WelvalixRawCountSample(0, 0, 0);
        }
    }

    private static double Mean(double[]? a)
    {
        if (a is null || a.Length == 0) return 0;
        double s = 0;
        for (int i = 0; i < a.Length; i++) s += a[i];
        return s / a.Length;
    }
}
