/*
 * Compares a board's stored plan snapshot with a master plan by pin uid, and returns counts that
 * the UI turns into text. Summarize indexes the snapshot's pins by uid. It counts master pins
 * missing from the snapshot, and snapshot pins missing from master less those a rebase already
 * orphaned. It then compares goldens only on pins both sides share. The summary record just holds
 * those counts, and Lines() renders them in a fixed order.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Text.Json;

/// <summary>
/// Compact difference summary between a UUT's live plan snapshot and the current master plan.
/// Pure static methods — no UI, no plan/UUT mutation.
/// </summary>
public static class WelvalixUutDiff
{
    /// <summary>Summarise how the UUT's snapshot differs from the master. Read-only on both inputs.</summary>
    public static WelvalixUutDiffSummary Summarize(WelvalixUutFile uut, WelvalixPlanFile master)
    {
        // Both revs are normalised fingerprints, so differing results or view state alone never
        // mark the rev as changed.
        var RevChanged = WelvalixUutRebase.MasterRev(master) != uut.PlanRev;

        var liveByUid = new Dictionary<string, WelvalixPlanPin>();
        // TryAdd keeps the first pin when a uid repeats, the same way Rebase indexes the snapshot.
        foreach (var p in uut.Plan.Pins)
            liveByUid.TryAdd(p.Uid, p);
        var masterUids = new HashSet<string>(master.Pins.Select(p => p.Uid));
        var knownOrphans = new HashSet<string>(uut.OrphanedPinUids);

        var Added = master.Pins.Count(p => !liveByUid.ContainsKey(p.Uid));
        // Pins already recorded as orphans by a rebase are not counted again.
        var Removed = uut.Plan.Pins.Count(p => !masterUids.Contains(p.Uid) && !knownOrphans.Contains(p.Uid));

        var GoldenChanged = 0;
        var GoldenAdded = 0;
        foreach (var mp in master.Pins)
        {
            // A pin that exists only in master is already counted as added, so its golden is not
            // counted again here.
            if (!liveByUid.TryGetValue(mp.Uid, out var lp))
                continue;
            var LiveGold = lp.GoldenSignature != null;
            var MasterGold = mp.GoldenSignature != null;
            if (!LiveGold && MasterGold)
                GoldenAdded++;
            // A golden amended for this board only is meant to differ from master's.
            else if (LiveGold && MasterGold && !WelvalixUutLifecycle.IsAmended(uut, mp.Uid)
                     && SignatureJson(lp.GoldenSignature!) != SignatureJson(mp.GoldenSignature!))
                GoldenChanged++;
        }
        // True only when the fingerprint moved but none of the counts explains it, for example a
        // component edit. The summary still then reports a difference.
        var OtherChanges = RevChanged && Added == 0 && Removed == 0 && GoldenChanged == 0 && GoldenAdded == 0;

        return new WelvalixUutDiffSummary(Added, Removed, GoldenChanged, GoldenAdded, OtherChanges);
    }

    /// <summary>Minified signature JSON used as a comparison key; empty for a null signature.</summary>
    private static string SignatureJson(WelvalixPlanSignature? sig) =>
        sig is null ? "" : JsonSerializer.Serialize(sig);
}

/// <summary>
/// The counts of a UUT-vs-master difference, plus the plain English lines the UI shows. Produced by
/// <see cref="WelvalixUutDiff.Summarize"/>.
/// </summary>
public sealed record WelvalixUutDiffSummary(int PinsAdded, int PinsRemoved, int GoldensChanged, int GoldensAdded, bool OtherChanges)
{
    /// <summary>True when the rev changed or any count is non-zero.</summary>
    public bool HasDifferences => PinsAdded > 0 || PinsRemoved > 0 || GoldensChanged > 0 || GoldensAdded > 0 || OtherChanges;

    /// <summary>Plain English lines, e.g. "2x Pins added", "1x Pin removed", "Other plan changes".
    /// Empty only when there are no differences.</summary>
    public IReadOnlyList<string> Lines()
    {
        // Example: PinsAdded 2 and GoldensChanged 1 give "2x Pins added" then "1x Golden signature
        // changed". The order is fixed whatever the counts are.
        var Lines = new List<string>();
        if (PinsAdded > 0)
            Lines.Add($"{PinsAdded}x {Noun(PinsAdded, "Pin", "Pins")} added");
        if (PinsRemoved > 0)
            Lines.Add($"{PinsRemoved}x {Noun(PinsRemoved, "Pin", "Pins")} removed");
        if (GoldensChanged > 0)
            Lines.Add($"{GoldensChanged}x {Noun(GoldensChanged, "Golden signature", "Golden signatures")} changed");
        if (GoldensAdded > 0)
            Lines.Add($"{GoldensAdded}x {Noun(GoldensAdded, "Golden signature", "Golden signatures")} added");
        if (OtherChanges)
            Lines.Add("Other plan changes");
        return Lines;
    }

    /// <summary>
    /// Exactly 1 takes the singular. Every count that reaches here is above zero.
    /// </summary>
    private static string Noun(int Count, string One, string Many) =>
        Count == 1 ? One : Many;
}
