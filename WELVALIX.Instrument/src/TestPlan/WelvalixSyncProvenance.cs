/*
 * Compares the plan id stored in a plan with the one in a results file's plan section. Null and
 * empty ids both count as missing and give Unverifiable, while ids that differ only in case give
 * Different.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Checks whether a results record (UUT) belongs to a plan (EPT) by an ordinal
/// compare of their plan ids.
/// </summary>
public static class WelvalixSyncProvenance
{
    /// <summary>How a UUT relates to an EPT by plan_id. Unverifiable when either lacks a plan_id.</summary>
    public static WelvalixPlanMatch Check(WelvalixPlanFile ept, WelvalixUutFile uut)
    {
        string a = ept.PlanId ?? "";
        string b = uut.Plan?.PlanId ?? "";
        if (a.Length == 0 || b.Length == 0) return WelvalixPlanMatch.Unverifiable;
        return string.Equals(a, b, StringComparison.Ordinal) ? WelvalixPlanMatch.Same : WelvalixPlanMatch.Different;
    }
}
