/*
 * Runs a per-measurement test-voltage search. An idle controller starts at the home voltage on the
 * first non-open frame. A run of Stable frames then either steps one rung up toward the ceiling or
 * settles. A rung that will not hold Stable steps down toward the floor or, after a failed
 * up-step, falls back one rung and settles. A lift of LiftConfirmFrames open frames restarts from
 * home in both the searching and settled phases. Coexist mode holds Varying rungs and releases one
 * deferred downward step per row once the frequency eye is found.
 */
using System;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Test-voltage ladder: starting from the home voltage, steps up on held Stable toward the
/// committed ceiling, and steps down toward 1 V when a rung will not settle; a failed up-step
/// reverts to the last settled rung. A settled row restarts from home once the probe is lifted.
/// Holds no instrument reference — drives through the injected setter only.
/// The owner arbitrates suspension via Suspend().
/// </summary>
public sealed class WelvalixAutoVoltageController
{
    public const int DefaultSettleCycles = 5;
    /// <summary>
    /// Frames a rung may accumulate without settling before the search gives up on it; the
    /// constructor never lets this fall below the settle count.
    /// </summary>
    public const int DefaultGiveUpFrames = 15;
    /// <summary>
    /// Consecutive open-circuit frames that count as a lift and reset the ladder to home.
    /// </summary>
    public const int LiftConfirmFrames = 3;
    /// <summary>
    /// Lowest rung the down-ramp will step to.
    /// </summary>
    public const WelvalixTestVoltage FloorVoltage = WelvalixTestVoltage.V1;
    /// <summary>Coexist: held-Varying frames required, once the frequency ladder has found its eye, before the one deferred downward step is released.</summary>
    public const int CoexistDeferFrames = 20;
    private static readonly WelvalixVariantTag LadderTag = WelvalixVariantTag.WELVALIX100;

    public bool Engaged => _engaged;
    /// <summary>The voltage the controller currently holds.</summary>
    public WelvalixTestVoltage Target => _standing;
    /// <summary>True once the ladder has committed a settle on the current row.</summary>
    public bool IsSettled => _phase == Phase.Settled;

    private readonly Action<WelvalixTestVoltage> _setVoltage;
    private readonly int _settleCycles;
    private readonly int _giveUpFrames;
    // false = descend-only.
    private bool _rangeUpEnabled = true;

    private enum Phase { Idle, Searching, Settled }
    /// <summary>
    /// Idle waits for a probed frame, Searching moves between rungs, and Settled holds until a
    /// lift.
    /// </summary>
    private Phase _phase = Phase.Idle;
    private bool _engaged;
    private bool _suspended;
    private bool _coexist;             // dual hold: basic-stage floor while a frequency ladder also runs
    private bool _eyeFound;            // the frequency ladder succeeded
    private bool _downReleased;        // the deferred downward step has fired this row
    private int _deferRun;             // consecutive held-Varying frames accrued while coexist-held (reset by any Stable readout)
    private bool _homeSet;
    /// <summary>
    /// Both default to V5 until SetHomeVoltage runs; without that call the ladder never leaves Idle
    /// and ResetToHome applies nothing.
    /// </summary>
    private WelvalixTestVoltage _home = WelvalixTestVoltage.V5;
    private WelvalixTestVoltage _standing = WelvalixTestVoltage.V5;   // the current rung
    private int _direction;            // 0 idle/settled, +1 ranging up to the Max voltage, -1 ramping down
    /// <summary>
    /// Frames spent at the current rung, Stable ones included; it is compared with _giveUpFrames
    /// only on non-Stable frames.
    /// </summary>
    private int _framesAtRung;
    /// <summary>
    /// Consecutive Stable frames at the rung; a Varying reading resets it.
    /// </summary>
    private int _stableRun;
    /// <summary>
    /// Consecutive open-circuit frames, counted toward LiftConfirmFrames.
    /// </summary>
    private int _openRun;
    private WelvalixTestVoltage _ceiling = WelvalixTestVoltage.V10;  // committed Max voltage (up-only ceiling)

    public WelvalixAutoVoltageController(Action<WelvalixTestVoltage> setVoltage, int settleCycles = DefaultSettleCycles, int giveUpFrames = DefaultGiveUpFrames)
    {
        _setVoltage = setVoltage ?? throw new ArgumentNullException(nameof(setVoltage));
        // Settle cycles below 1 become 1, and the give-up count is raised to at least the settle
        // count, so settle 5 with give-up 3 yields give-up 5.
        _settleCycles = settleCycles < 1 ? 1 : settleCycles;
        _giveUpFrames = giveUpFrames < _settleCycles ? _settleCycles : giveUpFrames;
    }

    // When false, the UP-ramp stage is disabled and a settled rung settles immediately.
    public void SetRangeUpEnabled(bool on) => _rangeUpEnabled = on;

    // Coexist mode: while a frequency ladder also runs, Varying frames hold the current rung
    // instead of counting toward a descend, until the deferred downward step is released.
    // Toggling resets the defer state.
    public void SetCoexist(bool on) { if (_coexist == on) return; _coexist = on; _downReleased = false; _deferRun = 0; }
    // The frequency ladder has found its eye; coexist-held Varying frames may now count toward the deferred step.
    public void SetFrequencyEyeFound(bool found) => _eyeFound = found;

    // Committed Max voltage (the up-ramp ceiling).
    public void SetCeiling(WelvalixTestVoltage ceiling) => _ceiling = ceiling;

    /// <summary>Committed General voltage (Basic-Autoset home)</summary>
    public void SetHomeVoltage(WelvalixTestVoltage home)
    {
        // Ignored once a search has started; a new home takes effect only while Idle.
        if (_phase != Phase.Idle) return; // configuration belongs to session bring-up
        _home = home;
        _homeSet = true;
        _standing = home;
    }

    /// <summary>
    /// Engage/disengage the controller. Either way the ladder resets to the home voltage
    /// (applied to the board once a home voltage has been set).
    /// </summary>
    public void SetEngaged(bool on)
    {
        // A repeat call with the same value does nothing, so the ladder is not reset again.
        if (_engaged == on) return;
        _engaged = on;
        ResetToHome();
    }

    // Arbitrated suspension: no actuations while suspended, ladder state preserved.
    public void Suspend(bool on) => _suspended = on;

    /// <summary>
    /// Called by the core for each measurement while engaged. Applies up to one voltage step
    /// per frame via the injected setter.
    /// </summary>
    public void OnMeasurement(SignatureCapture cap)
    {
        // Suspended frames leave every counter untouched, so the search resumes where it paused.
        if (!_engaged || _suspended || cap == null) return;
        var activity = Parse(cap.Activity);
        switch (_phase)
        {
            case Phase.Idle:
                // A probe left open at idle keeps the ladder waiting without counting toward a
                // lift.
                if (activity == WelvalixActivity.OpenCircuit) { _openRun = 0; break; }
                if (!_homeSet) break;
                // First (or post-Open) measurement begins the search at home.
                _phase = Phase.Searching;
                _standing = _home;
                _direction = 0;
                _framesAtRung = 0;
                _stableRun = 0;
                // The frame that starts the search is also observed, so it already counts toward
                // settling.
                Observe(activity);
                break;
            case Phase.Searching:
                Observe(activity);
                break;
            case Phase.Settled:
                // A settled row stays put until the probe is lifted for LiftConfirmFrames,
                // which restarts the ladder from home.
                if (activity == WelvalixActivity.OpenCircuit)
                {
                    // LiftConfirmFrames open frames in a row return to Idle and reapply home; any
                    // probed frame in between restarts the count.
                    if (++_openRun >= LiftConfirmFrames) ResetToHome();
                }
                else _openRun = 0;
                break;
        }
    }

    private void Observe(WelvalixActivity a)
    {
        if (a == WelvalixActivity.OpenCircuit)
        {
            // A shorter open run is forgotten as soon as a non-open frame arrives.
            if (++_openRun >= LiftConfirmFrames) ResetToHome();
            return;
        }
        _openRun = 0;
        if (a == WelvalixActivity.Stable)
        {
            // A Stable frame clears any pending coexist defer count.
            _deferRun = 0;
            _framesAtRung++;
            // With settle 5, five consecutive Stable frames call OnRungSettles; a Varying frame in
            // between restarts this run from zero but not the rung's frame count.
            if (++_stableRun >= _settleCycles) OnRungSettles();
        }
        else
        {
            _stableRun = 0;
            // Coexist defer: hold the rung through Varying frames; once the eye is found, a sustained
            // Varying run releases one downward step.
            if (_coexist && !_downReleased)
            {
                // Before the eye is found, Varying frames add to neither the defer count nor the
                // give-up count, so the rung is held indefinitely.
                if (!_eyeFound) { _deferRun = 0; return; } // no eye yet — hold the floor
                // After the eye is found, CoexistDeferFrames non-Stable frames with no Stable
                // frame among them release the step; open frames neither add to nor reset the
                // count.
                if (++_deferRun < CoexistDeferFrames) return;
                // Once the step is released, later Varying frames on this row fall through to the
                // ordinary give-up count. ResetToHome or toggling coexist re-arms the defer.
                _downReleased = true; // the defer pays out once
                OnRungWontSettle();
                return;
            }
            _framesAtRung++;
            // Outside coexist, with give-up 15, a rung that alternates Stable and Varying never
            // completes a settle run but reaches 15 counted frames on a Varying frame and is
            // abandoned.
            bool stuck = _framesAtRung >= _giveUpFrames;
            if (stuck) OnRungWontSettle();
        }
    }

    private void OnRungSettles()
    {
        // A rung that settles while ramping down ends the search there.
        if (_direction == -1) { Settle(); return; } // down-ramp success
        // Rungs are compared by enum order; with up-ranging off, or already at the ceiling, the
        // first settled rung is final.
        if (_rangeUpEnabled && _standing < _ceiling)
        {
            _direction = 1;
            var up = WelvalixParamStepper.NextVoltage(_standing, +1, LadderTag);
            // A step past the ceiling is clamped to it; if the stepper returns the same rung,
            // StepTo settles instead.
            if (up > _ceiling) up = _ceiling;
            StepTo(up);
        }
        else Settle();
    }

    private void OnRungWontSettle()
    {
        if (_direction == 1)
        {
            // An up-step failed to settle: drop back one rung to the last settled voltage and settle there.
            var down = WelvalixParamStepper.NextVoltage(_standing, -1, LadderTag);
            // The fallback rung is applied directly, not through StepTo, and the search ends
            // there.
            _standing = down;
            _setVoltage(down);
            Settle();
            return;
        }
        // From here on, a settle means success on the way down.
        _direction = -1;
        if (_standing <= FloorVoltage) { Settle(); return; } // already at the floor, nowhere lower
        var next = WelvalixParamStepper.NextVoltage(_standing, -1, LadderTag);
        // A stepper result equal to the current rung, or below the floor, also ends the search.
        if (next == _standing || next < FloorVoltage) { Settle(); return; }
        StepTo(next);
    }

    private void StepTo(WelvalixTestVoltage v)
    {
        // Stepping to the current rung would only wait on the same rung again, so it settles
        // instead.
        if (v == _standing) { Settle(); return; }
        _standing = v;
        _setVoltage(v);
        // The new rung starts its settle and give-up counts from zero.
        _framesAtRung = 0;
        _stableRun = 0;
    }

    private void Settle()
    {
        _phase = Phase.Settled;
        _openRun = 0;
    }

    private void ResetToHome()
    {
        _phase = Phase.Idle;
        _standing = _home;
        _direction = 0;
        _framesAtRung = 0;
        _stableRun = 0;
        _openRun = 0;
        _deferRun = 0;
        _downReleased = false;
        // Home is re-sent to the board even if it is already standing, but only once a home
        // voltage has been configured.
        if (_homeSet) _setVoltage(_home);
    }

    // An unknown or missing activity reads as Varying.
    private static WelvalixActivity Parse(string? activity) =>
        System.Enum.TryParse<WelvalixActivity>(activity, out var a) ? a : WelvalixActivity.Varying;
}
