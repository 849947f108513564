/*
 * Prepares a loaded plan for a fresh run by changing each pin in place. Good and Bad become
 * Untested, and the last match value and last DUT signature are cleared on every pin. Golden
 * signatures are untouched, and a null plan is ignored.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>Strip per-run results from a loaded master plan, ready to seed a
/// new test run. Per spec §07: "Loading an existing .eptjson via File → Open
/// auto-runs Master Plan: any prior Pass/Fail/Untested statuses are stripped
/// and the new test session begins with a full build-and-verify cycle."</summary>
public static class WelvalixMasterPlanResults
{
    /// <summary>Mutates <paramref name="plan"/> in place: resets every Good or
    /// Bad pin to Untested and clears the per-pin <c>lastMatchValue</c> and
    /// last DUT signature. The captured Golden signatures are preserved (those
    /// are the whole point of loading a master plan).</summary>
    public static void Strip(WelvalixPlanFile plan)
    {
        if (plan is null) return;
        foreach (WelvalixPlanPin pin in plan.Pins)
        {
            // NoTest and Untested pins keep their status, so pins marked not to be tested stay
            // excluded.
            if (pin.Status is WelvalixPlanPinStatus.Good or WelvalixPlanPinStatus.Bad)
                pin.Status = WelvalixPlanPinStatus.Untested;
            pin.LastMatchValue = null;
            pin.LastDutSignature = null;
        }
    }
}
