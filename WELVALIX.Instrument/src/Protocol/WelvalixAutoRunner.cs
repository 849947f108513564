/*
 * Sequences probing across the pins of a plan. Start sorts the plan into a component-grouped list
 * and picks the first stop. The core then calls OnFrame every frame, which gates the cursor pin
 * through WelvalixProbeSequencer. When told to act, it captures a golden or tests the pin; when told
 * the pin is done, it advances. Advancing records the completed pin for StepBack, may pause on a
 * common pin until AcknowledgeCommon, and raises RunComplete when nothing is left. Goldens and
 * results are written straight into the plan's pin objects, and an optional frequency hunt runs
 * through the injected setter before a capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Session-level probing driver for Auto Test (mode Off/Capture/Test) and the single-pin Manual
/// modes (ManualTest/ManualCapture). Single-threaded, so no locking here.
/// The core feeds it (activity, held-stable cycle count, latest frame) via OnFrame; the runner
/// captures goldens or tests pins on the cursor pin and drives the frequency hunt through the
/// injected setter. The sequencer lives in WelvalixProbeSequencer; this class sequences a list
/// of pins, keeps the cursor, and records per-pin results.
/// </summary>
public sealed class WelvalixAutoRunner
{
    /// <summary>
    /// Plan whose pin objects receive goldens, statuses and DUT signatures directly; it is null
    /// until a start call, and OnFrame does nothing while it is null.
    /// </summary>
    private WelvalixPlanFile? _plan;
    private WelvalixAutoMode _mode = WelvalixAutoMode.Off;
    /// <summary>
    /// Phase carried between frames: it is fed to WelvalixProbeSequencer.Step and replaced by the phase
    /// that call returns. Every start, jump, retarget and step-back sets it back to WaitOpen.
    /// </summary>
    private WelvalixProbePhase _phase;
    /// <summary>Extra held-Stable cycles Capture rungs wait after settling, to let slow devices reach steady.</summary>
    private int _captureHoldCycles;
    /// <summary>Stable fraction (%) passed to the tight settle detector.</summary>
    private double _captureStablePct;
    /// <summary>
    /// Fallback settle count when a pin has no override; it is also the number of samples the
    /// frequency hunt takes per rung.
    /// </summary>
    private int _globalSettle = 5;
    /// <summary>
    /// Fallback match threshold, passed with each pin's override to WelvalixThresholdResolver when
    /// testing.
    /// </summary>
    private double _globalMatch = 1.5;
    /// <summary>Open-circuit threshold (%) passed to the tight settle detector.</summary>
    private double _openCircuitPct = 0.5;
    /// <summary>Secondary settle detector whose stable count feeds the probe sequencer.</summary>
    private readonly WelvalixActivityDetector _tightDetector = new();
    /// <summary>
    /// Frequency setter; when it is null, hunting is never requested from the sequencer and
    /// RunHuntStep returns at once.
    /// </summary>
    private readonly Action<WelvalixTestFrequency>? _setFrequency;
    private bool _huntEnabled;
    private double _huntGain = 0.15;
    /// <summary>
    /// Hunt for the current pin. It is created on the first Hunt action and dropped whenever the
    /// pin is acted on, advanced from, jumped to, retargeted or stepped back to, so each pin hunts
    /// from the start frequency.
    /// </summary>
    private WelvalixCaptureFrequencyHunt? _hunt;
    /// <summary>Continuous mode: passed to the sequencer; in Capture, goldens are re-captured while the probe stays on.</summary>
    private bool _continuous;
    /// <summary>
    /// Recapture band settings, handed unchanged to WelvalixRecaptureDecision.Step in continuous
    /// Capture.
    /// </summary>
    private double _recaptureMatchPct = 99.8;
    private double _recaptureFloorPct = 98.5;
    private int _recaptureCycles = 8;
    /// <summary>
    /// Count carried between frames for WelvalixRecaptureDecision.Step; it is reset on Start and when
    /// the probe lifts out of the recapture phase.
    /// </summary>
    private int _recaptureBandCount;
    /// <summary>Next action picks untested pins only (skip-tested); false walks plan order regardless of status.</summary>
    private bool _nextUntestedOnly = true;
    /// <summary>
    /// Pin uids left out of the walk; only Start sets them.
    /// </summary>
    private IReadOnlyCollection<string> _excluded = Array.Empty<string>();
    /// <summary>
    /// Order that NextStop and NextEligibleInPlan search, rebuilt on each Start.
    /// </summary>
    private List<WelvalixPlanPin> _listOrder = new();

    public WelvalixAutoRunner(Action<WelvalixTestFrequency>? setFrequency = null) { _setFrequency = setFrequency; }
    public WelvalixAutoMode Mode => _mode;
    public string? CursorPinUid { get; private set; }
    /// <summary>
    /// The common pin the walk has paused on, awaiting <see cref="AcknowledgeCommon"/>; null otherwise.
    /// Cleared when the user acknowledges, jumps to a pin, steps back, stops, or starts a new run.
    /// </summary>
    public string? PendingCommonPinUid { get; private set; }
    /// <summary>
    /// Backing flag for the common-pin pause; while it is true, OnFrame ignores frames and only
    /// AcknowledgeCommon moves the cursor on.
    /// </summary>
    private bool _awaitingCommon;
    public event Action<string>? PinUpdated;
    public void SetHuntEnabled(bool on) => _huntEnabled = on;
    public void SetNextUntestedOnly(bool on) => _nextUntestedOnly = on;
    public event Action? RunComplete;
    public event Action<string?>? CursorChanged;
    public event Action<string>? CommonReached;

    /// <summary>
    /// Filled on Start from plan.Pins in file order, while stops are chosen from _listOrder. It
    /// only supplies _walkPos indexes, and the manual starts empty it.
    /// </summary>
    private readonly List<string> _walk = new();   // allowable uids (excluding common), in plan-array order
    private int _walkPos = -1;
    /// <summary>
    /// Stack of pins the walk completed, pushed by Advance and popped by StepBack; jumps and
    /// acknowledged common pins are not pushed.
    /// </summary>
    private readonly List<string> _visited = new();

    /// <summary>Start an Auto run. <paramref name="plan"/> is the active session file (edits recorded in it).</summary>
    public void Start(WelvalixAutoMode mode, WelvalixPlanFile plan, int globalSettleCycles, double globalMatchPercent, string? preferredStartPin = null, IReadOnlyCollection<string>? excludedPinUids = null, int captureHoldCycles = 0, double captureStablePercent = 0, double openCircuitPercent = 0.5, bool huntFrequency = false, double huntGain = 0.15, bool continuous = false, double recaptureMatchPercent = 99.8, double recaptureFloorPercent = 98.5, int recaptureCycles = 8)
    {
        _plan = plan; _mode = mode; _phase = WelvalixProbePhase.WaitOpen;
        _globalSettle = globalSettleCycles; _globalMatch = globalMatchPercent;
        _captureHoldCycles = captureHoldCycles < 0 ? 0 : captureHoldCycles;
        _captureStablePct = captureStablePercent;
        _openCircuitPct = openCircuitPercent;
        _continuous = continuous;
        _recaptureMatchPct = recaptureMatchPercent; _recaptureFloorPct = recaptureFloorPercent;
        _recaptureCycles = recaptureCycles;
        _recaptureBandCount = 0;
        _huntEnabled = huntFrequency;
        // Any hunt left from a previous run is discarded.
        _huntGain = huntGain; _hunt = null;
        _excluded = excludedPinUids ?? Array.Empty<string>();
        // List order is built before the first stop is chosen, because NextStop and
        // NextEligibleInPlan search it.
        _listOrder = BuildListOrder(plan);
        _walk.Clear(); _visited.Clear();
        _awaitingCommon = false;
        PendingCommonPinUid = null;
        // The walk list applies the same exclusions NextEligibleInPlan does. A preferred start pin
        // is accepted if it exists in the plan and is not a common pin, even an excluded pin, which
        // leaves _walkPos at -1. Otherwise the first stop is chosen without raising RunComplete on
        // an empty plan, and a common pin placed before the first testable pin pauses the run
        // straight away.
        foreach (var p in plan.Pins)
            if (!p.NoTest && !p.SkipShort && !_excluded.Contains(p.Uid) && p.Kind != WelvalixPlanPinKind.Common)
                _walk.Add(p.Uid);
        // Resume from the persisted cursor (top-down continuation); fall back to the first entry.
        if (!string.IsNullOrEmpty(preferredStartPin) && plan.Pins.Any(p => p.Uid == preferredStartPin && p.Kind != WelvalixPlanPinKind.Common))
        { CursorPinUid = preferredStartPin; _walkPos = _walk.IndexOf(CursorPinUid); }
        else
            MoveToNextStop(null, completeOnEmpty: false);
    }

    /// <summary>
    /// Resets the cursor and pause state but keeps the plan, the phase and any hunt; the next start
    /// call sets those again.
    /// </summary>
    public void Stop() { _mode = WelvalixAutoMode.Off; CursorPinUid = null; _walkPos = -1; _visited.Clear(); _awaitingCommon = false; PendingCommonPinUid = null; }

    /// <summary>
    /// User acknowledges the common pin the walk paused on: move on to the next stop.
    /// </summary>
    public void AcknowledgeCommon()
    {
        // Ignored unless the walk is actually paused on a common pin.
        if (!_awaitingCommon) return;
        _awaitingCommon = false;
        PendingCommonPinUid = null;
        // The search continues from the common pin itself, so a second common pin between it and
        // the next testable pin pauses again. For list order A, C1, C2, B, after A the walk stops
        // at C1, then at C2, then reaches B.
        MoveToNextStop(CursorPinUid, completeOnEmpty: true);
    }

    /// <summary>Single-pin test loop: stay on the chosen pin, repeat Test until the user stops.</summary>
    public void StartManualTest(WelvalixPlanFile plan, string pinUid, int globalSettleCycles, double globalMatchPercent, bool continuous = false)
    {
        _plan = plan;
        _mode = WelvalixAutoMode.ManualTest;
        // Only settle, match and continuous are set here; the capture hold, stable and
        // open-circuit percentages and the exclusion set keep the values the last Start gave them.
        _phase = WelvalixProbePhase.WaitOpen;
        _globalSettle = globalSettleCycles;
        _globalMatch = globalMatchPercent;
        _continuous = continuous;
        _huntEnabled = false;
        _hunt = null;
        // With the walk and visited stack cleared, StepBack has nothing to return to.
        _walk.Clear();
        _walkPos = -1;
        _visited.Clear();
        _awaitingCommon = false;
        PendingCommonPinUid = null;
        CursorPinUid = pinUid;
        // The manual starts raise CursorChanged themselves because they do not go through
        // MoveToNextStop.
        CursorChanged?.Invoke(CursorPinUid);
    }

    /// <summary>Single-pin golden-capture loop: stay on the chosen pin, capture when Stable settles, then finish.</summary>
    public void StartManualCapture(WelvalixPlanFile plan, string pinUid, int globalSettleCycles, double globalMatchPercent, bool huntFrequency = false, double huntGain = 0.15)
    {
        _plan = plan;
        _mode = WelvalixAutoMode.ManualCapture;
        _phase = WelvalixProbePhase.WaitOpen;
        _globalSettle = globalSettleCycles;
        _globalMatch = globalMatchPercent;
        // Continuous is forced off so the recapture branch in OnFrame never applies; Advance ends
        // this mode after the first completed capture.
        _continuous = false;
        _huntEnabled = huntFrequency;
        _huntGain = huntGain;
        _hunt = null;
        _walk.Clear();
        _walkPos = -1;
        _visited.Clear();
        _awaitingCommon = false;
        PendingCommonPinUid = null;
        CursorPinUid = pinUid;
        CursorChanged?.Invoke(CursorPinUid);
    }

    /// <summary>User picked a pin directly while Auto is running — continue the walk (and Auto's saved cursor/resume) from there.</summary>
    public void JumpToPin(string pinUid)
    {
        // Unknown uids, or a call before any start, leave everything unchanged.
        if (_plan == null || !_plan.Pins.Any(p => p.Uid == pinUid)) return;
        _awaitingCommon = false;
        PendingCommonPinUid = null;
        // Yields -1 for a pin outside the walk list. The jump is not pushed onto _visited and
        // raises no CursorChanged.
        _walkPos = _walk.IndexOf(pinUid);
        CursorPinUid = pinUid;
        _phase = WelvalixProbePhase.WaitOpen;
        _hunt = null;
    }

    /// <summary>The manual test loop follows the probe cursor; keep the runner on that pin.</summary>
    public void RetargetManual(string pinUid)
    {
        // Applies only to ManualTest; a ManualCapture loop keeps its pin.
        if (_mode != WelvalixAutoMode.ManualTest) return;
        CursorPinUid = pinUid;
        _phase = WelvalixProbePhase.WaitOpen;
        _hunt = null;
    }

    /// <summary>Step back to the entry the walk just completed. No-op outside Auto Capture/Test or when there is no previous entry.</summary>
    public void StepBack()
    {
        // Manual ManualTest/ManualCapture loops stay on one pin; back-navigation only applies in Auto.
        if (_mode != WelvalixAutoMode.Capture && _mode != WelvalixAutoMode.Test) return;
        // Nothing to return to before the first advance, or once every completed pin has been
        // popped.
        if (_visited.Count == 0) return;
        _awaitingCommon = false;
        PendingCommonPinUid = null;
        CursorPinUid = _visited[^1];     // the entry the walk just completed
        _visited.RemoveAt(_visited.Count - 1);
        // Phase and hunt restart so the revisited pin is gated and acted on again, and the walk
        // then advances from it.
        _walkPos = _walk.IndexOf(CursorPinUid);
        _phase = WelvalixProbePhase.WaitOpen;
        _hunt = null;
        CursorChanged?.Invoke(CursorPinUid);
    }

    /// <summary>
    /// Called by the core every frame while Auto is running. Acts on the cursor pin
    /// (gate settled → act → gate settled → advance) reading activity and the held-stable
    /// cycle count. Acting captures the golden (Capture modes) or tests and records the pin
    /// (Test modes) and raises PinUpdated.
    /// </summary>
    public void OnFrame(WelvalixActivity activity, int stableCount, SignatureCapture frame)
    {
        if (_mode == WelvalixAutoMode.Off || _plan == null || CursorPinUid == null) return;
        // Paused on a common pin until the user acknowledges it.
        if (_awaitingCommon) return;
        // The pin is looked up by uid on every frame, so a cursor uid no longer in the plan simply
        // idles.
        var pin = _plan.Pins.FirstOrDefault(p => p.Uid == CursorPinUid);
        if (pin == null) return;

        // Continuous Capture parks a captured pin in WaitRecapture; this branch bypasses the tight
        // detector and the sequencer until the probe lifts.
        if (_continuous && _mode == WelvalixAutoMode.Capture && _phase == WelvalixProbePhase.WaitRecapture)
        {
            // Cursor pin already holds a golden; re-capture it once the live match has stayed in the
            // recapture band long enough. Lifting the probe moves on.
            if (activity == WelvalixActivity.OpenCircuit)
            {
                _phase = WelvalixProbePhase.WaitOpen;
                _hunt = null;
                _recaptureBandCount = 0;
                // Advance pushes the pin onto _visited and chooses the next stop.
                Advance();
                return;
            }
            if (pin.GoldenSignature != null)
            {
                // The live match against the stored golden is recomputed every frame. The returned
                // band count is kept for the next frame, and a true rebind replaces the golden
                // with this frame while staying in WaitRecapture, so it can happen again.
                var (nextBand, rebind) = WelvalixRecaptureDecision.Step(LiveMatchPercent(pin.GoldenSignature, frame), _recaptureFloorPct, _recaptureMatchPct, _recaptureBandCount, _recaptureCycles);
                _recaptureBandCount = nextBand;
                if (rebind) { CaptureGolden(pin, frame); PinUpdated?.Invoke(pin.Uid); }
            }
            return;
        }

        // The pin's own settle override is resolved against the global count on every frame.
        int settle = WelvalixThresholdResolver.ResolveSettleCycles(pin.StabilityCyclesOverride, _globalSettle);
        // The tight detector sees every sequenced frame, hunt frames included, so its stable count
        // is current when the sequencer reads it.
        _tightDetector.Update(frame, _openCircuitPct, _captureStablePct);
        // Capture rungs get the extra post-settle hold; Test rungs settle at the plain projection.
        int holding = (_mode == WelvalixAutoMode.Capture || _mode == WelvalixAutoMode.ManualCapture) ? _captureHoldCycles : 0;
        // Hunting needs the hunt switch, a Capture mode and a setter; Test modes never hunt.
        bool huntCapture = _huntEnabled && (_mode == WelvalixAutoMode.Capture || _mode == WelvalixAutoMode.ManualCapture) && _setFrequency != null;
        // The sequencer gets both detectors' counts, the hold, and whether the hunt has finished;
        // no hunt yet counts as not finished.
        var (np, act) = WelvalixProbeSequencer.Step(_phase, activity, stableCount, settle, _tightDetector.StableCount, holding,
            huntCapture, _hunt?.IsComplete ?? false, _continuous);
        _phase = np;

        // A hunt frame is consumed by the hunt alone; no capture or test happens on it.
        if (act == WelvalixProbeAction.Hunt) { RunHuntStep(frame); return; }
        if (act == WelvalixProbeAction.Act)
        {
            if (_mode == WelvalixAutoMode.Capture || _mode == WelvalixAutoMode.ManualCapture) CaptureGolden(pin, frame);
            else TestPin(pin, frame);
            // PinUpdated fires after any act, even when TestPin returned early because the pin has
            // no golden.
            PinUpdated?.Invoke(pin.Uid);
            // The cursor stays on the pin here; moving on waits for the sequencer's Done.
            _hunt = null;
        }
        else if (act == WelvalixProbeAction.Done)
        {
            _hunt = null;
            Advance();
        }
    }

    private void RunHuntStep(SignatureCapture frame)
    {
        if (_setFrequency == null) return;
        if (_hunt == null)
        {
            // The first Hunt frame only creates the hunt and applies its start frequency. That
            // frame was measured before the change, so it is not accumulated.
            _hunt = new WelvalixCaptureFrequencyHunt(_globalSettle, _huntGain);
            _setFrequency(_hunt.Current);
            return;
        }
        // Each later frame is accumulated; the new rung's frequency is applied only when
        // Accumulate reports that the plan moved.
        bool changed = _hunt.Accumulate(frame);
        if (_hunt.IsComplete)
        {
            // Once the hunt is complete, the chosen frequency is applied instead of the current
            // rung.
            _setFrequency(_hunt.Result);
            return;
        }
        if (changed)
            _setFrequency(_hunt.Current);
    }

    /// <summary>
    /// Rebuilds a capture from a stored golden by reversing the conversions in CaptureGolden.
    /// Rounding removes floating-point error, so an underlying voltage value of 2500, stored as
    /// 2.5, comes back as exactly 2500.
    /// </summary>
    private static SignatureCapture BuildGoldenCapture(WelvalixPlanSignature golden) => new()
    {
        Voltages = golden.V,
        Currents = golden.I,
        TestVoltage = (WelvalixTestVoltage)(int)System.Math.Round(golden.TestVoltageV * 1000),
        Resistance = (WelvalixResistance)(int)System.Math.Round(golden.ResistanceOhms),
        Frequency = (WelvalixTestFrequency)(int)System.Math.Round(golden.FrequencyHz),
    };

    private static double LiveMatchPercent(WelvalixPlanSignature golden, SignatureCapture frame)
    {
        // Golden and live frame are scaled into the same hundred box before comparison, as TestPin
        // does.
        var gNorm = WelvalixSignatureScaler.ToHundredBox(BuildGoldenCapture(golden));
        var dNorm = WelvalixSignatureScaler.ToHundredBox(frame);
        double v = WelvalixSignatureMatch.BinarySearchMatchValue(gNorm, dNorm);
        // The returned value is taken as a mismatch percentage, so 0.3 gives a live match of 99.7.
        return 100.0 - v;
    }

    /// <summary>Capture the current frame as the cursor pin's new golden; the pin goes back to Untested.</summary>
    private void CaptureGolden(WelvalixPlanPin pin, SignatureCapture frame)
    {
        // Arrays are cloned so the stored golden does not share arrays with the frame object. Enum
        // values are stored as their numbers, with the voltage divided by 1000.
        pin.GoldenSignature = new WelvalixPlanSignature
        {
            V = (double[])frame.Voltages.Clone(),
            I = (double[])frame.Currents.Clone(),
            TestVoltageV = (int)frame.TestVoltage / 1000.0,
            ResistanceOhms = (int)frame.Resistance,
            FrequencyHz = (int)frame.Frequency,
            CapturedAt = DateTime.UtcNow.ToString("o"),
        };
        // With next-untested-only on, a pin with a fresh golden is skipped by later Capture walks
        // but is picked up again by Test walks.
        pin.Status = WelvalixPlanPinStatus.Untested;
    }

    private void TestPin(WelvalixPlanPin pin, SignatureCapture frame)
    {
        var golden = pin.GoldenSignature;
        // Without a golden, the pin's status and last results are left unchanged.
        if (golden == null) return;
        var gSig = WelvalixSignatureScaler.ToHundredBox(BuildGoldenCapture(golden));
        var dutSig = WelvalixSignatureScaler.ToHundredBox(frame);
        // The pin's override and the global threshold are resolved into the percentage handed to
        // the classifier.
        double matchThreshold = WelvalixThresholdResolver.ResolveMatchPercent(pin.MatchThresholdPctOverride, _globalMatch);
        var classification = WelvalixGoldenClassifier.Classify(gSig, dutSig, matchThreshold);
        // Any result other than good marks the pin Bad. Either way it is no longer Untested, so a
        // next-untested-only Test walk will not return to it.
        pin.Status = classification.IsGood ? WelvalixPlanPinStatus.Good : WelvalixPlanPinStatus.Bad;
        pin.LastMatchValue = classification.MatchValue;
        pin.LastDutSignature = new WelvalixPlanSignature
        {
            V = (double[])frame.Voltages.Clone(),
            I = (double[])frame.Currents.Clone(),
            TestVoltageV = (int)frame.TestVoltage / 1000.0,
            ResistanceOhms = (int)frame.Resistance,
            FrequencyHz = (int)frame.Frequency,
            CapturedAt = DateTime.UtcNow.ToString("o"),
        };
    }

    private void Advance()
    {
        if (_mode == WelvalixAutoMode.ManualTest) return; // single-pin loop, never advances
        if (_mode == WelvalixAutoMode.ManualCapture)
        {
            // Single-pin capture loop: done after one capture; stop here without walking and report completion.
            _mode = WelvalixAutoMode.Off;
            _walkPos = -1;
            RunComplete?.Invoke();
            return;
        }
        // Only Auto walks record visited pins.
        if (CursorPinUid != null) _visited.Add(CursorPinUid);
        MoveToNextStop(CursorPinUid, completeOnEmpty: true);
    }

    /// <summary>
    /// Move the cursor to the next stop. With <paramref name="completeOnEmpty"/> false an empty walk
    /// leaves the cursor null without raising RunComplete.
    /// </summary>
    private void MoveToNextStop(string? advanceFrom, bool completeOnEmpty = true)
    {
        var (next, pause) = NextStop(advanceFrom);
        CursorPinUid = next;
        _walkPos = next == null ? -1 : _walk.IndexOf(next);
        // CursorChanged fires even when the cursor becomes null, and before RunComplete.
        CursorChanged?.Invoke(next);
        if (next == null)
        {
            if (completeOnEmpty)
                RunComplete?.Invoke();
            return;
        }
        // The cursor now sits on the common pin, and the pause flag makes OnFrame idle until
        // AcknowledgeCommon.
        if (pause)
        {
            _awaitingCommon = true;
            PendingCommonPinUid = next;
            CommonReached?.Invoke(next);
        }
    }

    // Next stop after 'afterUid', collapsing any run of common pins into the single first common pin
    // crossed before the next testable pin. Reports whether that crossing should pause for review.
    private (string? Next, bool PauseForCommon) NextStop(string? afterUid)
    {
        string? nextTest = NextEligibleInPlan(afterUid);
        // If no testable pin remains, common pins after the cursor are not visited.
        if (nextTest == null) return (null, false);
        int lo = 0;
        if (afterUid != null)
        {
            int idx = _listOrder.FindIndex(p => p.Uid == afterUid);
            // An afterUid not present in the list order scans from the top.
            if (idx >= 0) lo = idx + 1;
        }
        int targetIdx = _listOrder.FindIndex(p => p.Uid == nextTest);
        // Only common pins strictly between the cursor and the next testable pin are considered,
        // and the first one wins; the testable pin is reached only once none lies in between.
        for (int j = lo; j < targetIdx; j++)
        {
            if (_listOrder[j].Kind == WelvalixPlanPinKind.Common) return (_listOrder[j].Uid, PauseForCommon: true);
        }
        return (nextTest, false);
    }

    /// <summary>
    /// Next testable pin strictly after 'afterUid' in list order. No-test, skip-short, excluded and
    /// common pins are never walked.
    /// </summary>
    private string? NextEligibleInPlan(string? afterUid)
    {
        if (_listOrder.Count == 0) return null;
        int lo = 0;
        // An unknown afterUid restarts the scan from the first list entry.
        if (afterUid != null) { int idx = _listOrder.FindIndex(p => p.Uid == afterUid); if (idx >= 0) lo = idx + 1; }
        for (int i = lo; i < _listOrder.Count; i++)
        {
            var pin = _listOrder[i];
            if (pin.NoTest || pin.SkipShort || _excluded.Contains(pin.Uid) || pin.Kind == WelvalixPlanPinKind.Common) continue;
            // With next-untested-only off every testable pin is walked; otherwise Capture walks pins
            // without a golden and Test walks goldened pins that are still untested.
            bool walk = !_nextUntestedOnly || (_mode == WelvalixAutoMode.Capture ? pin.GoldenSignature == null : (pin.GoldenSignature != null && pin.Status == WelvalixPlanPinStatus.Untested));
            if (walk) return pin.Uid;
        }
        return null;
    }

    /// <summary>
    /// Plan array for Auto: components in order of their first pin row, pins by physical pin number within each component.
    /// Fresh pure sort per rebuild; never mutates the plan file (the active session plan stays in file order).
    /// </summary>
    private static List<WelvalixPlanPin> BuildListOrder(WelvalixPlanFile plan)
    {
        // Each component key gets the index of its first appearance in plan.Pins.
        var componentFirstSeen = new Dictionary<string, int>(StringComparer.Ordinal);
        int next = 0;
        foreach (var pin in plan.Pins)
        {
            var key = WelvalixPinMarkerBuilder.ComponentKey(pin);
            if (!componentFirstSeen.ContainsKey(key))
                componentFirstSeen[key] = next++;
        }

        // OrderBy is stable, so pins with equal pin numbers keep file order. For example, file
        // order A pin 3, B pin 1, A pin 1 ranks A as 0 and B as 1, and the list becomes A pin 1, A
        // pin 3, B pin 1.
        return plan.Pins
            .OrderBy(p => componentFirstSeen[WelvalixPinMarkerBuilder.ComponentKey(p)])
            .ThenBy(p => p.PinNumber)
            .ToList();
    }
}
