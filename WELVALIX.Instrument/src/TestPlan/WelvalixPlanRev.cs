/*
 * Fingerprints a plan by hashing its writer JSON. Compute hashes the plan exactly as it stands, so
 * results and view state change its value. ComputeNormalised hashes a copy with results, view
 * state and PlanId cleared; it is the value UUT creation, rebase and diff compare.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The plan fingerprint — a copy-identity label, stable for identical plan snapshots only, never
/// a pass/fail verdict. It is computed by hashing the canonical plan JSON
/// (<see cref="WelvalixPlanJsonWriter.ToJsonString"/>) and keeping the first 6 bytes as 12 uppercase
/// hex characters. Never mutates the plan.
/// </summary>
public static class WelvalixPlanRev
{
    /// <summary>First 6 bytes of the SHA-256 hash of the UTF-8 canonical JSON of
    /// <paramref name="plan"/>, rendered as uppercase hex
    /// (<see cref="Convert.ToHexString(byte[],int,int)"/>).</summary>
    public static string Compute(WelvalixPlanFile plan) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(WelvalixPlanJsonWriter.ToJsonString(plan))), 0, 6);

    /// <summary>
    /// The scan-stable fingerprint: a throwaway deep copy (one JSON round-trip) whose current
    /// results (<see cref="WelvalixUutLifecycle.ResetCurrentResults"/>), view state and PlanId are
    /// cleared before hashing, so a live plan, its loaded copy, and every UUT over that snapshot
    /// share the same fingerprint.
    /// </summary>
    public static string ComputeNormalised(WelvalixPlanFile plan)
    {
        // Unlike CreateFrom, a failed round-trip throws here instead of falling back to an empty
        // plan.
        var Copy = WelvalixPlanJsonReader.FromJsonString(WelvalixPlanJsonWriter.ToJsonString(plan))
            ?? throw new InvalidOperationException("WelvalixPlanRev: plan JSON round-trip failed — cannot compute a revision");
        WelvalixUutLifecycle.ResetCurrentResults(Copy);
        ClearViewState(Copy);
        // Two copies of one plan that differ only in PlanId therefore share a rev.
        Copy.PlanId = "";
        return Compute(Copy);
    }

    /// <summary>
    /// Clears the view state — the active image id and every component's and pin's zoom, view
    /// centre, label size and label rotation — from a copy being hashed, so view bookkeeping can
    /// never move the fingerprint.
    /// </summary>
    private static void ClearViewState(WelvalixPlanFile plan)
    {
        // Zeroing instead of removing keeps the JSON shape, so a plan hashes the same whatever
        // values these fields held.
        plan.ActiveImageId = "";
        foreach (var Comp in plan.Components)
        {
            Comp.Zoom = 0;
            Comp.ViewCentreX = 0;
            Comp.ViewCentreY = 0;
            Comp.LabelSize = 0;
            Comp.LabelRotation = 0;
        }
        foreach (var Pin in plan.Pins)
        {
            // Pins carry the same five view fields as components and are cleared the same way.
            Pin.Zoom = 0;
            Pin.ViewCentreX = 0;
            Pin.ViewCentreY = 0;
            Pin.LabelSize = 0;
            Pin.LabelRotation = 0;
        }
    }
}
