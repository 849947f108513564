/*
 * Turns a stream of per-frame checksum results into a resync signal, raised once each time a run
 * of bad frames reaches the threshold. The streak is the gate's only state, so one instance is
 * kept for each stream.
 */
namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Counts consecutive checksum-invalid frames and requests buffer
/// resynchronisation exactly once per streak reaching the threshold
/// (<see cref="DefaultThreshold"/> unless configured). A valid frame clears the streak.
/// </summary>
public sealed class WelvalixFrameResyncGate
{
    private readonly int _threshold;
    private int _consecutiveBad;

    public const int DefaultThreshold = 16;

    public WelvalixFrameResyncGate(int threshold = DefaultThreshold)
    {
        // A zero or negative threshold falls back to DefaultThreshold.
        _threshold = threshold > 0 ? threshold : DefaultThreshold;
    }

    /// <summary>Current length of the consecutive-invalid streak (observability).</summary>
    public int ConsecutiveBad => _consecutiveBad;

    /// <summary>Feed one frame's checksum outcome; true = caller must resync now.</summary>
    public bool OnFrame(bool checksumValid)
    {
        if (checksumValid)
        {
            _consecutiveBad = 0;
            return false;
        }
        // With threshold 16, the 16th bad frame in a row returns true and restarts the count, so
        // another 16 bad frames are needed before the next request.
        if (++_consecutiveBad >= _threshold)
        {
            _consecutiveBad = 0;
            return true;
        }
        return false;
    }

    /// <summary>Clear the streak.</summary>
    public void Reset() => _consecutiveBad = 0;
}
