/*
 * Holds the per-frame state for golden/DUT capture and for smoothing readings. WelvalixLatchController
 * turns a stream of stability flags into one-shot capture events, firing only when the settled
 * condition first becomes true. WelvalixReadingAverager keeps a time window of estimates and re-derives
 * a reading from the mean magnitude and phase through WelvalixComponentEstimator.FromPolar.
 */
namespace WELVALIX.Instrument.Reference;

/// <summary>Stage of the capture latch: unlatched, waiting for the golden, or tracking the DUT.</summary>
public enum WelvalixLatchStage { Unlatched, WaitingGolden, Tracking }

/// <summary>Which latched reading a settled frame belongs to.</summary>
public enum WelvalixLatchCapture { None, Golden, Dut }

/// <summary>Two-stage capture latch: toggling arms it, the next newly settled frame is the golden, and each later newly settled frame is a DUT capture. Toggling again or Reset unlatches.</summary>
public sealed class WelvalixLatchController
{
    readonly int _requiredStable;
    bool _wasSettled;

    public WelvalixLatchStage Stage { get; private set; }

    public bool Latched => Stage != WelvalixLatchStage.Unlatched;

    public WelvalixLatchController(int requiredStable)
    {
        // A required count below 1 is raised to 1, so a frame must at least be flagged stable.
        _requiredStable = Math.Max(1, requiredStable);
    }

    /// <summary>Arm when unlatched, otherwise unlatch.</summary>
    public void Toggle()
    {
        Stage = Stage != WelvalixLatchStage.Unlatched ? WelvalixLatchStage.Unlatched : WelvalixLatchStage.WaitingGolden;
        // Clearing the edge memory makes a reading that is already settled when armed count as
        // newly settled on the next frame, so the golden can be captured at once.
        _wasSettled = false;
    }

    public void Reset()
    {
        Stage = WelvalixLatchStage.Unlatched;
        _wasSettled = false;
    }

    /// <summary>Feed one frame; a capture happens only on the frame where the reading becomes settled (stable for at least the required count).</summary>
    public WelvalixLatchCapture OnFrame(bool stable, int stableCount)
    {
        bool settled = stable && stableCount >= _requiredStable;
        bool justSettled = settled && !_wasSettled;
        // Updated on every frame in every stage. With a required count of 3, counts 1, 2, 3, 4
        // capture only at 3, and the reading must leave the settled state before another capture.
        _wasSettled = settled;
        if (!justSettled) return WelvalixLatchCapture.None;
        switch (Stage)
        {
            case WelvalixLatchStage.WaitingGolden:
                Stage = WelvalixLatchStage.Tracking;
                return WelvalixLatchCapture.Golden;
            case WelvalixLatchStage.Tracking:
                return WelvalixLatchCapture.Dut;
            default:
                return WelvalixLatchCapture.None;
        }
    }
}

/// <summary>Reading averager: a sliding time window (drop-oldest), an open frame clears it, and each frame returns the estimate from the window's mean impedance and mean phase, so the readout follows the value up and back down. Default window 1 s.</summary>
public sealed class WelvalixReadingAverager(double windowSeconds = 1.0)
{
    readonly double _windowSeconds = windowSeconds > 0 ? windowSeconds : 1.0;
    readonly List<(double T, double Z, double Phi, double Freq)> _buf = new();

    /// <summary>Feed one capture frame's estimate (at <paramref name="tSeconds"/>); returns the running estimate from the window mean. An open frame clears the window and is returned as is.</summary>
    public WelvalixComponentEstimate Add(WelvalixComponentEstimate frame, double freqHz, double tSeconds)
    {
        if (frame.Dominant == WelvalixComponentKind.Open) { _buf.Clear(); return frame; }      // clear the window on open
        _buf.Add((tSeconds, frame.ImpedanceOhms, frame.PhaseDegrees, freqHz));
        // Entries older than the window, measured from the newest timestamp, are dropped. The
        // newest frame always survives, so the averages below never run on an empty list.
        _buf.RemoveAll(e => e.T < tSeconds - _windowSeconds);                              // drop frames outside the sliding window
        double zMean = _buf.Average(e => e.Z), phiMean = _buf.Average(e => e.Phi);
        double sinMean = Math.Sin(phiMean * Math.PI / 180.0);                              // sin of the mean phase
        return WelvalixComponentEstimator.FromPolar(zMean, sinMean, _buf[^1].Freq);             // running readout at the latest frame's frequency
    }

    public void Reset() => _buf.Clear();
}
