/*
 * The load-time clean-ups ExperimentFile runs on an experiment written by an older build. The
 * purges drop pill records of retired modules, together with every strip slot that names them;
 * the last step puts the WELVALIX Action Strip pills back into catalogue order. Each step is
 * idempotent, so running it on an already clean experiment changes nothing.
 */
using WELVALIX.Core.Layouts;
using WELVALIX.Core.Layouts.Welvalix;

namespace WELVALIX.Core.Experiments;

public static class LegacyPillMigration
{
    /// <summary>The single device-type pill, split into one pill per device family.</summary>
    public static void PurgeLegacyDeviceType(Experiment exp)
        => Purge(exp, id => id.EndsWith(".device-type", StringComparison.OrdinalIgnoreCase));

    /// <summary>WELVALIX pill kinds that were declared but never got a renderer.</summary>
    public static void PurgeAspirationalWelvalixKinds(Experiment exp)
    {
        var known = WelvalixPillCatalogue.KindsFor().Select(k => k.ModuleId).ToHashSet();
        Purge(exp, id => id.StartsWith("welvalix.", StringComparison.Ordinal) && !known.Contains(id));
    }

    /// <summary>The CSV browser pill, retired in favour of session playback.</summary>
    public static void PurgeRetiredCsvBrowser(Experiment exp)
        => Purge(exp, id => id.EndsWith(".csv-browser", StringComparison.OrdinalIgnoreCase));

    /// <summary>The SPA displayed-results pill, retired with the SPA result table.</summary>
    public static void PurgeRetiredSpaDisplayedResults(Experiment exp)
        => Purge(exp, id => string.Equals(id, "spa.displayed-results", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reorders the WELVALIX pills within the Action Strip slots they already hold, so they follow
    /// the catalogue order; other pills and empty slots stay where they are.
    /// </summary>
    public static void EnsureWelvalixActionStripOrder(Experiment exp)
    {
        var slots = exp.Workspace?.ActionStrip?.Slots;
        if (slots is null) return;
        var order = WelvalixPillCatalogue.KindsFor().Select(k => k.ModuleId).ToList();
        int Rank(string id) => exp.PillDirectory.TryGet(id, out var r) && r is not null ? order.IndexOf(r.ModuleId) : -1;

        var positions = Enumerable.Range(0, slots.Length).Where(i => Rank(slots[i]) >= 0).ToList();
        var sorted = positions.Select(i => slots[i]).OrderBy(Rank).ToList();
        for (int k = 0; k < positions.Count; k++)
            slots[positions[k]] = sorted[k];
    }

    private static void Purge(Experiment exp, Func<string, bool> retired)
    {
        foreach (var record in exp.PillDirectory.Pills.Where(p => retired(p.ModuleId)).ToList())
        {
            exp.PillDirectory.Pills.Remove(record);
            exp.Workspace?.ActionStrip?.Clear(record.UniqueId);
            exp.Workspace?.InfoStrip?.Clear(record.UniqueId);
        }
    }
}
