/*
 * Moves a board's snapshot onto a newer master by matching pins on uid. Rebase builds a reset deep
 * copy of master and walks its pins to merge history, choose the golden, and carry or reset each
 * old result. It then appends the pins master lacks, with their components, and swaps the copy in
 * as uut.Plan. IsAmended decides whose golden wins. The counts go both into the audit Detail and
 * into the returned WelvalixUutRebaseResult.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Text.Json;

/// <summary>
/// The rebase verb: moves a UUT onto a newer master plan. Carries results forward where the
/// master's golden agrees, resets them where it changed, keeps per-board amended goldens, and
/// keeps (orphans) what master dropped.
/// </summary>
public static class WelvalixUutRebase
{
    /// <summary>
    /// A throw here leaves the UUT untouched, because nothing has been written to it yet.
    /// </summary>
    private static WelvalixPlanFile DeepCopy(WelvalixPlanFile plan) =>
        WelvalixPlanJsonReader.FromJsonString(WelvalixPlanJsonWriter.ToJsonString(plan))
            ?? throw new InvalidOperationException(
                "WelvalixUutRebase: master plan JSON round-trip failed — rebase refused");

    /// <summary>The rev a master plan presents now — its normalised fingerprint.</summary>
    public static string MasterRev(WelvalixPlanFile master) => WelvalixPlanRev.ComputeNormalised(master);

    /// <summary>Minified signature JSON — a comparison key, never persisted; empty for a null
    /// signature.</summary>
    private static string SignatureJson(WelvalixPlanSignature? sig) => sig is null ? "" : JsonSerializer.Serialize(sig);

    /// <summary>
    /// Rebases a UUT onto a new master snapshot by uid, in place. Pins new in master arrive
    /// without results. Each carried pin's signature history is merged. An amended pin
    /// (<see cref="WelvalixUutLifecycle.IsAmended(WelvalixUutFile, string)"/>) keeps its own golden, and a
    /// differing master golden is archived to its history. Otherwise, when the master's golden
    /// differs, the old golden is archived and the pin's Good/Bad verdict is not carried (only its
    /// last DUT signature is); an unchanged golden carries the verdict, match value and signature.
    /// A result whose master pin is no longer Untested is dropped. Orphans (pins master dropped)
    /// are kept at the end of the snapshot, with their components, and named in
    /// <see cref="WelvalixUutFile.OrphanedPinUids"/>. One audit event records the counts.
    /// </summary>
    public static WelvalixUutRebaseResult Rebase(WelvalixUutFile uut, WelvalixPlanFile master, string utcNow, string by)
    {
        // Captured first, because uut.Plan, PlanRev and OrphanedPinUids are only reassigned at the
        // end.
        var OldRev = uut.PlanRev;
        var UutPlan = uut.Plan;
        var NewSnapshot = DeepCopy(master);
        WelvalixUutLifecycle.ResetCurrentResults(NewSnapshot);
        // Taken before orphans are appended, so orphans never enter the stored rev.
        var NewRev = WelvalixPlanRev.ComputeNormalised(NewSnapshot);

        // The first pin wins when a uid repeats.
        var UutByUid = new Dictionary<string, WelvalixPlanPin>();
        foreach (var Pin in UutPlan.Pins)
            UutByUid.TryAdd(Pin.Uid, Pin);

        var New = 0;
        var Kept = 0;
        var Dropped = 0;
        var Reset = 0;
        var GoldensArchived = 0;
        var GoldensAmendKept = 0;
        var GoldensAdded = 0;
        foreach (var NewPin in NewSnapshot.Pins)
        {
            if (!UutByUid.TryGetValue(NewPin.Uid, out var OldPin))
            {
                New++;
                continue;
            }
            var GoldenChanged = false;
            if (OldPin.GoldenSignature is null && NewPin.GoldenSignature is not null)
                GoldensAdded++;
            // Each old history entry joins unless an equal one, compared by serialised JSON, is
            // already present. The check sees entries added in this loop, so duplicates within the
            // old history also collapse to one.
            foreach (var Sig in OldPin.History)
                if (!NewPin.History.Any(x => SignatureJson(x) == SignatureJson(Sig)))
                    NewPin.History.Add(Sig);
            // An amendment counts only when the board actually holds a golden. With none, the pin
            // falls through and keeps master's golden.
            if (WelvalixUutLifecycle.IsAmended(uut, NewPin.Uid) && OldPin.GoldenSignature is not null)
            {
                // Amended on this board: the board's golden survives the rebase; a differing
                // master golden joins the history first.
                if (NewPin.GoldenSignature is not null && SignatureJson(NewPin.GoldenSignature) != SignatureJson(OldPin.GoldenSignature)
                    && !NewPin.History.Any(x => SignatureJson(x) == SignatureJson(NewPin.GoldenSignature)))
                    NewPin.History.Add(NewPin.GoldenSignature);
                NewPin.GoldenSignature = OldPin.GoldenSignature;
                GoldensAmendKept++;
            }
            else if (OldPin.GoldenSignature is not null
                && SignatureJson(OldPin.GoldenSignature) != SignatureJson(NewPin.GoldenSignature))
            {
                NewPin.History.Add(OldPin.GoldenSignature);
                GoldensArchived++;
                // The master's golden changed: a verdict recorded against the old golden
                // cannot stand against the new one.
                GoldenChanged = true;
            }
            // NewPin was reset above, so it is Untested unless master holds another status; that
            // status wins and the old Good/Bad counts as dropped. Old Good with a changed golden
            // gives Untested with the old DUT signature (Reset 1). Old Good with the same golden
            // stays Good with its match value (Kept 1). Untested old pins carry nothing.
            switch (OldPin.Status)
            {
                case WelvalixPlanPinStatus.Good or WelvalixPlanPinStatus.Bad when NewPin.Status == WelvalixPlanPinStatus.Untested:
                    if (GoldenChanged)
                    {
                        NewPin.LastDutSignature = OldPin.LastDutSignature;
                        Reset++;
                    }
                    else
                    {
                        NewPin.Status = OldPin.Status;
                        NewPin.LastMatchValue = OldPin.LastMatchValue;
                        NewPin.LastDutSignature = OldPin.LastDutSignature;
                        Kept++;
                    }
                    break;
                case WelvalixPlanPinStatus.Good or WelvalixPlanPinStatus.Bad:
                    Dropped++;
                    break;
            }
        }

        // These are the old pins whose uid master lacks, including pins orphaned by earlier
        // rebases, so OrphanedPinUids is rebuilt rather than appended.
        var MasterUids = new HashSet<string>(NewSnapshot.Pins.Select(p => p.Uid));
        var Orphans = UutPlan.Pins.Where(p => !MasterUids.Contains(p.Uid)).ToList();

        var SnapUids = new HashSet<string>(NewSnapshot.Components.Select(c => c.Uid));
        foreach (var Orphan in Orphans)
        {
            // The old pin objects move across as they are, results included; they are not reset.
            NewSnapshot.Pins.Add(Orphan);
            // A component is brought over only when neither master nor an earlier orphan already
            // supplied it; SnapUids tracks both.
            if (!string.IsNullOrEmpty(Orphan.ComponentUid) && !SnapUids.Contains(Orphan.ComponentUid))
            {
                var OldComponent = UutPlan.Components.FirstOrDefault(c => c.Uid == Orphan.ComponentUid);
                if (OldComponent is not null)
                {
                    NewSnapshot.Components.Add(OldComponent);
                    SnapUids.Add(OldComponent.Uid);
                }
            }
        }

        // Runs after orphans are appended, so they take part in this normalisation.
        WelvalixPinOrder.NormalizeInPlace(NewSnapshot);
        uut.Plan = NewSnapshot;
        uut.PlanRev = NewRev;
        uut.OrphanedPinUids = Orphans.Select(p => p.Uid).ToList();

        var AmendPart = GoldensAmendKept > 0 ? $", {GoldensAmendKept} amended goldens kept" : "";
        var AddedPart = GoldensAdded > 0 ? $", {GoldensAdded} goldens added" : "";
        uut.Audit.Add(new WelvalixUutAuditEvent
        {
            At = utcNow,
            By = by,
            Kind = "rebase",
            Detail = $"plan rev {OldRev} -> {NewRev}: {New} new, {Orphans.Count} orphaned, {Kept} results carried, {Reset} reset for re-test (golden changed), {Dropped} dropped by plan flags, {GoldensArchived} goldens archived{AddedPart}{AmendPart}",
        });

        return new WelvalixUutRebaseResult(OldRev, NewRev, New, Orphans.Count, Kept, Dropped, GoldensArchived, GoldensAmendKept, GoldensAdded);
    }
}
