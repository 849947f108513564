/*
 * Advances a four-phase golden-then-DUT cycle one frame at a time. Each phase waits for one
 * condition, either a settled frame or a lift, then returns the next phase with the action for the
 * caller to perform. Every other frame leaves the phase unchanged with no action.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
///     Pure Basic-Autoset golden/DUT sequencing: capture the golden on a settled frame, wait for the
///     probe to lift, capture the DUT on a settled frame, and classify once the probe lifts again.
///     The caller performs the returned action; this class never drives the instrument.
/// </summary>
public static class WelvalixBasicAutoSequencer
{
    /// <summary>
    /// Returns the next phase and the action the caller performs for this frame. A frame is settled
    /// when it is Stable and <paramref name="stableCount"/> has reached <paramref name="settleCycles"/>;
    /// it is lifted when it reads OpenCircuit.
    /// </summary>
    public static (WelvalixAutoPhase Phase, WelvalixAutoAction Action) Advance(
        WelvalixAutoPhase phase, WelvalixActivity activity, int stableCount, int settleCycles)
    {
        // With settle 5, a Stable frame with count 4 is not settled, while count 5 is.
        bool settled = activity == WelvalixActivity.Stable && stableCount >= settleCycles;
        bool lifted = activity == WelvalixActivity.OpenCircuit;

        switch (phase)
        {
            // Capture on the first settled frame; the probe must lift between golden and DUT.
            case WelvalixAutoPhase.WaitGolden when settled:
                return (WelvalixAutoPhase.ReleaseAfterGolden, WelvalixAutoAction.CaptureGolden);
            case WelvalixAutoPhase.ReleaseAfterGolden when lifted:
                return (WelvalixAutoPhase.WaitDut, WelvalixAutoAction.None);
            case WelvalixAutoPhase.WaitDut when settled:
                return (WelvalixAutoPhase.ReleaseAfterDut, WelvalixAutoAction.CaptureDut);
            case WelvalixAutoPhase.ReleaseAfterDut when lifted:
                // Classifying on the second lift also returns to WaitGolden, so the next cycle
                // captures a new golden.
                return (WelvalixAutoPhase.WaitGolden, WelvalixAutoAction.Classify);
            default:
                return (phase, WelvalixAutoAction.None);
        }
    }
}
