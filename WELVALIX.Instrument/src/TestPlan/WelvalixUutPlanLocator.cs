/*
 * Turns a stored plan reference into an existing path through caller-supplied existence and
 * plan-id callbacks. The reference as stored wins, then a same-named file in the UUT's folder,
 * otherwise null.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>Find a UUT's test plan next to it when its stored plan path is stale.</summary>
public static class WelvalixUutPlanLocator
{
    /// <summary>Resolve <paramref name="planRef"/> to an existing plan path: the ref itself if it exists, else the same file name in <paramref name="uutPath"/>'s folder (provided it holds the same plan id). Null when neither exists.</summary>
    public static string? Resolve(string? planRef, string uutPath, System.Func<string, bool> exists,
        string? expectedPlanId = null, System.Func<string, string?>? readPlanId = null)
    {
        if (string.IsNullOrEmpty(planRef)) return null;
        if (exists(planRef)) return planRef;
        var dir = System.IO.Path.GetDirectoryName(uutPath) ?? "";
        var name = System.IO.Path.GetFileName(planRef);
        if (dir.Length == 0 || name.Length == 0) return null;
        var candidate = System.IO.Path.Combine(dir, name);
        if (!exists(candidate)) return null;
        // Checked only when both an expected id and a reader are given. A candidate whose id reads
        // as null or empty is still accepted; only a different id rejects it.
        if (!string.IsNullOrEmpty(expectedPlanId) && readPlanId != null)
        {
            var id = readPlanId(candidate);
            if (!string.IsNullOrEmpty(id) && id != expectedPlanId) return null;
        }
        return candidate;
    }
}
