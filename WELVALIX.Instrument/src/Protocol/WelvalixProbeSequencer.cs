/*
 * A pure state machine for probe contact. The caller keeps the phase and counters, calls Step once
 * per cycle, and acts on the returned action. A probe has to go open circuit, optionally hunt,
 * then stay stable before an Act. After Act it either waits for release or, in continuous mode,
 * re-arms for another capture. Done is returned only on release after an Act.
 */
namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Probe decision core: advances the probe phase from the device activity and
/// the stability counters supplied by the caller.
/// </summary>
public static class WelvalixProbeSequencer
{
    /// <summary>
    /// One probe step.
    ///   activity          = current device activity
    ///   stableCount       = consecutive stable cycles
    ///   settleCycles      = stable cycles required for stable residency
    ///   tightStableCount  = consecutive cycles within the tight stable match
    ///   captureHoldCycles = tightStableCount required to commit
    ///   huntEnabled       = after open circuit, run the hunt phase before waiting for stable
    ///   huntComplete      = the hunt has finished
    ///   continuous        = after acting, re-arm for recapture instead of waiting for release
    /// </summary>
    public static (WelvalixProbePhase Phase, WelvalixProbeAction Action) Step(
        WelvalixProbePhase phase,
        WelvalixActivity activity,
        int stableCount,
        int settleCycles,
        int tightStableCount,
        int captureHoldCycles,
        bool huntEnabled = false,
        bool huntComplete = false,
        bool continuous = false)
    {
        bool openCircuit = activity == WelvalixActivity.OpenCircuit;
        // Example: with settleCycles 5, Stable activity counts only once stableCount reaches 5;
        // any other activity is never resident.
        bool stableResident = activity == WelvalixActivity.Stable && stableCount >= settleCycles;
        bool committed = tightStableCount >= captureHoldCycles;
        // The phase entered after an Act: WaitRecapture in continuous mode, otherwise WaitRelease.
        var armed = continuous ? WelvalixProbePhase.WaitRecapture : WelvalixProbePhase.WaitRelease;
        // In WaitHold, an open circuit goes back to WaitOpen without Done, since no Act was
        // issued. In WaitRecapture, the probe must first drop out of stable residency (moving to
        // WaitRecaptureArmed); only a return to residency after that gives another Act, so one
        // stable period yields one Act.
        return phase switch
        {
            WelvalixProbePhase.WaitOpen =>
                !openCircuit ? (phase, WelvalixProbeAction.None)
                : huntEnabled ? (WelvalixProbePhase.WaitHunt, WelvalixProbeAction.None)
                : (WelvalixProbePhase.WaitStable, WelvalixProbeAction.None),
            WelvalixProbePhase.WaitHunt =>
                !huntEnabled ? (WelvalixProbePhase.WaitStable, WelvalixProbeAction.None)
                : huntComplete ? (WelvalixProbePhase.WaitStable, WelvalixProbeAction.None)
                : openCircuit ? (phase, WelvalixProbeAction.None)
                : (phase, WelvalixProbeAction.Hunt),
            WelvalixProbePhase.WaitStable =>
                !stableResident ? (phase, WelvalixProbeAction.None)
                : captureHoldCycles > 0 ? (WelvalixProbePhase.WaitHold, WelvalixProbeAction.None)
                : (armed, WelvalixProbeAction.Act),
            WelvalixProbePhase.WaitHold =>
                openCircuit ? (WelvalixProbePhase.WaitOpen, WelvalixProbeAction.None)
                : committed ? (armed, WelvalixProbeAction.Act)
                : (phase, WelvalixProbeAction.None),
            WelvalixProbePhase.WaitRelease =>
                openCircuit ? (WelvalixProbePhase.WaitOpen, WelvalixProbeAction.Done)
                : (phase, WelvalixProbeAction.None),
            WelvalixProbePhase.WaitRecapture =>
                openCircuit ? (WelvalixProbePhase.WaitOpen, WelvalixProbeAction.Done)
                : stableResident ? (phase, WelvalixProbeAction.None)
                : (WelvalixProbePhase.WaitRecaptureArmed, WelvalixProbeAction.None),
            WelvalixProbePhase.WaitRecaptureArmed =>
                openCircuit ? (WelvalixProbePhase.WaitOpen, WelvalixProbeAction.Done)
                : stableResident ? (WelvalixProbePhase.WaitRecapture, WelvalixProbeAction.Act)
                : (phase, WelvalixProbeAction.None),
            _ => (phase, WelvalixProbeAction.None),
        };
    }
}
