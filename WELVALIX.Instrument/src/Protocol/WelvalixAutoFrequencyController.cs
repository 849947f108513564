/*
 * Runs an auto-frequency search on a live instrument by feeding the averaged loop area of incoming
 * captures into an WelvalixAutoFrequencyPlan. Each frequency the plan asks for is pushed through the
 * injected setFrequency action. The caller must call OnMeasurement for every result frame, and the
 * controller keeps its own phase, a per-candidate frame count and sum, and a count of consecutive
 * open frames. The plan is rebuilt for every search and discarded on every reset, and every reset
 * also pushes Hz100.
 */
using System;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Live auto-frequency driver: owns the control flow that WelvalixAutoFrequencyPlan deliberately
/// leaves out (it only supplies the decisions). The suggested frequency drives the instrument
/// directly through the injected action.
///
/// Lifecycle, driven purely by the caller (which calls OnMeasurement once per received result
/// frame):
///
///   Idle --(STABLE frame)--> Searching: a fresh plan starts at 100 Hz and the first frame
///                            is scored immediately.
///   Searching: accumulate frame loop areas at the current candidate until settleCycles
///              frames are averaged; decide with plan.Record; plan.Current is pushed to the
///              instrument until the plan is complete. The result is then pushed once, and
///              the controller is Settled.
///   Settled:   isolated OPENCIRCUIT frames are ignored; only LiftConfirmFrames consecutive
///              opens return the controller to Idle at the home frequency.
///
/// Engaging or disengaging resets the controller and the instrument to 100 Hz. A candidate
/// must beat the standing reading by the substantial gain (15 % by default) before the
/// instrument changes.
/// </summary>
public sealed class WelvalixAutoFrequencyController
{
    private enum Phase
    {
        Idle,       // disengaged, or engaged and waiting for a stable frame
        Searching,  // sweeping frequencies, averaging each settled reading
        Settled,    // the result is applied; a run of OPENCIRCUIT frames returns to Idle
    }

    /// <summary>Frames averaged per candidate by default.</summary>
    public const int DefaultSettleCycles = 5;

    /// <summary>Consecutive OPENCIRCUIT frames required to leave Settled.</summary>
    public const int LiftConfirmFrames = 3;

    private const WelvalixTestFrequency HomeFrequency = WelvalixTestFrequency.Hz100;

    private WelvalixAutoFrequencyPlan? _plan;
    private readonly Action<WelvalixTestFrequency> _setFrequency;
    private readonly int _settleCycles;
    /// <summary>
    /// Not readonly: SetGain changes it, and BeginSearch copies the current value into each new
    /// plan, so a change in the middle of a search takes effect only at the next search.
    /// </summary>
    private double _gain;

    private bool _engaged;
    /// <summary>
    /// While this is set, OnMeasurement returns before touching any counter, so a search in
    /// progress resumes with its partial sum when suspension ends.
    /// </summary>
    private bool _suspended;
    private Phase _phase = Phase.Idle;

    private int _framesAtFreq;
    private double _opennessSum;
    private int _openRun;

    /// <param name="setFrequency">Protocol action pushing a frequency to the instrument.</param>
    /// <param name="settleCycles">Frames averaged per candidate (default 5).</param>
    /// <param name="substantialGain">Relative gain a candidate must beat the standing reading by.</param>
    public WelvalixAutoFrequencyController(Action<WelvalixTestFrequency> setFrequency,
                                      int settleCycles = DefaultSettleCycles,
                                      double substantialGain = WelvalixAutoFrequencyPlan.DefaultSubstantialGain)
    {
        _setFrequency = setFrequency ?? throw new ArgumentNullException(nameof(setFrequency));
        // A settle count below 1 becomes 1, so each candidate is scored from at least one frame.
        // The constructor stores the gain as given; only SetGain clamps it.
        _settleCycles = settleCycles < 1 ? 1 : settleCycles;
        _gain = substantialGain;
    }

    /// <summary>True while auto-frequency is engaged.</summary>
    public bool Engaged => _engaged;

    /// <summary>True while a sweep is accumulating settled readings.</summary>
    public bool IsSearching => _phase == Phase.Searching;

    /// <summary>True once the run has applied its final frequency; reset by a new lift.</summary>
    public bool IsSettled => _phase == Phase.Settled;

    /// <summary>
    /// Changes the relative gain used by the next search; a negative gain is treated as zero.
    /// </summary>
    public void SetGain(double substantialGain)
    {
        _gain = substantialGain < 0.0 ? 0.0 : substantialGain;
    }

    /// <summary>
    /// Engages or disengages auto-frequency; either change resets the controller at the home
    /// frequency. Setting the same state twice is a no-op.
    /// </summary>
    public void SetEngaged(bool on)
    {
        if (_engaged == on)
        {
            return;
        }
        _engaged = on;
        // ResetToHome calls setFrequency with Hz100 on both engage and disengage, so disengaging
        // also returns the instrument to Hz100.
        ResetToHome();
    }

    /// <summary>
    /// Suspends ENFORCEMENT without disengaging: while suspended the controller ignores
    /// measurements and does not drive the instrument.
    /// </summary>
    public void Suspend(bool on) => _suspended = on;

    /// <summary>
    /// Drives the state machine from a measurement. Called once per received result
    /// frame, with the frame's activity tag.
    /// </summary>
    public void OnMeasurement(SignatureCapture cap)
    {
        if (!_engaged || _suspended || cap == null)
        {
            return;
        }

        // An activity string that does not parse as an WelvalixActivity name, including null, becomes
        // Varying. Such a frame neither starts a search nor counts as an open, and in Settled it
        // clears the open run.
        WelvalixActivity activity = Parse(cap.Activity);
        switch (_phase)
        {
            case Phase.Idle:
                // A STABLE frame starts the sweep and is scored at once.
                if (activity == WelvalixActivity.Stable)
                {
                    BeginSearch(cap);
                }
                break;

            case Phase.Searching:
                // During a search every frame counts toward the current candidate, whatever its
                // activity, open frames included.
                AccumulateAndStep(cap);
                break;

            case Phase.Settled:
                if (activity == WelvalixActivity.OpenCircuit)
                {
                    // With LiftConfirmFrames at 3, the sequence open, open, stable, open leaves
                    // the controller Settled with a run of 1; three opens in a row reset it to
                    // Idle and push Hz100.
                    if (++_openRun >= LiftConfirmFrames)
                    {
                        ResetToHome();
                    }
                }
                else
                {
                    _openRun = 0; // a detected signal returns to normal operation
                }
                break;
        }
    }

    private void BeginSearch(SignatureCapture firstFrame)
    {
        _plan = new WelvalixAutoFrequencyPlan(WelvalixTestFrequency.Hz100, _gain);
        _framesAtFreq = 0;
        _opennessSum = 0.0;
        _phase = Phase.Searching;
        // Starting the plan at Hz100 matches the instrument, because the only ways into an engaged
        // Idle phase are through ResetToHome, which pushes Hz100.
        AccumulateAndStep(firstFrame); // the first STABLE frame already observes Hz100
    }

    private void AccumulateAndStep(SignatureCapture cap)
    {
        if (_plan == null)
        {
            return;
        }
        _opennessSum += WelvalixSignatureOpenness.LoopArea(cap);
        _framesAtFreq++;
        if (_framesAtFreq < _settleCycles)
        {
            return; // wait out the firmware latency before scoring this candidate
        }

        // Example with settleCycles 5: loop areas 2, 2, 3, 3 and 5 at one candidate record 3.0,
        // and then the count and sum restart for the next frequency.
        _plan.Record(_opennessSum / _framesAtFreq);
        _framesAtFreq = 0;
        _opennessSum = 0.0;

        if (_plan.IsComplete)
        {
            // Once the plan is complete its Result is pushed and no further frames reach the plan
            // until a reset; in Settled only the open run is tracked.
            _setFrequency(_plan.Result); // the one applied result
            _phase = Phase.Settled;
            _openRun = 0;
        }
        else
        {
            _setFrequency(_plan.Current); // the candidate the plan needs scored next
        }
    }

    private void ResetToHome()
    {
        _plan = null;
        _framesAtFreq = 0;
        _opennessSum = 0.0;
        _openRun = 0;
        _phase = Phase.Idle;
        _setFrequency(HomeFrequency);
    }

    private static WelvalixActivity Parse(string activity)
        => Enum.TryParse(activity, out WelvalixActivity parsed) ? parsed : WelvalixActivity.Varying;
}
