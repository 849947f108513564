/*
 * Scores test frequencies for a capture. Each frame's loop area is summed at the current rung, and
 * after a fixed number of frames the mean is recorded with WelvalixAutoFrequencyPlan, which moves to
 * another rung or finishes.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Auto-Capture frequency hunt: scores each rung by the mean loop openness over a fixed number of
/// samples and feeds that score to the frequency plan, starting at 100 Hz by default.
/// </summary>
public sealed class WelvalixCaptureFrequencyHunt
{
    private readonly int _settleSamplesPerFreq;
    private readonly WelvalixAutoFrequencyPlan _plan;
    private double _opennessSum;
    private int _framesAtFreq;

    public WelvalixCaptureFrequencyHunt(int settleSamplesPerFreq, double substantialGain = 0.15, WelvalixTestFrequency start = WelvalixTestFrequency.Hz100)
    {
        // Sample counts below 1 become 1, so the mean never divides by zero.
        _settleSamplesPerFreq = settleSamplesPerFreq < 1 ? 1 : settleSamplesPerFreq;
        _plan = new WelvalixAutoFrequencyPlan(start, substantialGain);
    }

    public WelvalixTestFrequency Current => _plan.Current;
    public bool IsComplete => _plan.IsComplete;
    public WelvalixTestFrequency Result => _plan.Result;

    /// <summary>
    /// Accumulate one frame at the current rung; on the rung's last sample record its mean loop
    /// openness with the plan. Returns true when the rung changed.
    /// </summary>
    public bool Accumulate(SignatureCapture frame)
    {
        if (_plan.IsComplete) return false;
        _opennessSum += WelvalixSignatureOpenness.LoopArea(frame);
        _framesAtFreq++;
        // With 5 samples per rung, frames one to four return false; the fifth records the mean
        // over five and resets the sums.
        if (_framesAtFreq < _settleSamplesPerFreq) return false;
        var before = _plan.Current;
        _plan.Record(_opennessSum / _framesAtFreq);
        _opennessSum = 0;
        _framesAtFreq = 0;
        return _plan.Current != before;
    }
}
