/*
 * Creates a board record from a master plan and applies the per-board writes: test results, result
 * resets and golden amendments. ComputeNormalised ignores current results, so recording tests or
 * resetting them never moves PlanRev. Every write except RecordTest appends one audit event;
 * RecordTest only grows the ledger and mirrors the verdict onto the live pin. IsAmended is what
 * Rebase consults to keep a board's own golden.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// UUT lifecycle building blocks: create from a master plan, record a test onto one pin (with
/// orphan marking and per-pin status mirroring), archive-and-reset back to a pristine scan
/// (results only; golden truths and all flags survive).
/// </summary>
public static class WelvalixUutLifecycle
{
    /// <summary>
    /// Seeds a new <see cref="WelvalixUutFile"/> from a live plan: deep-copies by JSON round-trip so the
    /// caller's instance never shares the snapshot; NEVER mutates <paramref name="plan"/>. The copy
    /// is put through <see cref="ResetCurrentResults"/>, so the file starts without results.
    /// <see cref="WelvalixUutFile.PlanRev"/> is computed over the normalised snapshot
    /// (<see cref="WelvalixPlanRev.ComputeNormalised"/>). Records a <c>"created"</c> audit event
    /// carrying that rev.
    /// </summary>
    public static WelvalixUutFile CreateFrom(WelvalixPlanFile plan, string planPath, string serial, string utcNow, string by)
    {
        // If the round-trip yields null, the snapshot falls back to an empty plan instead of
        // throwing, and PlanRev then fingerprints that empty plan.
        var Copy = WelvalixPlanJsonReader.FromJsonString(WelvalixPlanJsonWriter.ToJsonString(plan)) ?? new WelvalixPlanFile();
        ResetCurrentResults(Copy);
        var Uut = new WelvalixUutFile
        {
            Serial = serial,
            PlanRef = planPath,
            Plan = Copy,
            PlanRev = WelvalixPlanRev.ComputeNormalised(Copy),
            CreatedAt = utcNow,
            CreatedBy = by,
        };
        Uut.Audit.Add(new WelvalixUutAuditEvent
        {
            At = utcNow,
            By = by,
            Kind = "created",
            Detail = "from " + planPath + " rev " + Uut.PlanRev,
        });
        return Uut;
    }

    /// <summary>
    /// Appends one test to <c><paramref name="uut"/>.Tests[<paramref name="pinUid"/>]</c> (creating
    /// the ledger entry if absent). The new record's <c>PlanRev</c> is this UUT's own snapshot rev
    /// and <c>Orphaned</c> is <c>true</c> iff the pin is currently in <c>uut.OrphanedPinUids</c>
    /// (else unset). The first matching <see cref="WelvalixPlanPin"/> in the snapshot is mirrored to
    /// this verdict too.
    /// </summary>
    public static void RecordTest(WelvalixUutFile uut, string pinUid, string verdict, double matchValue,
        WelvalixPlanSignature dutSignature, string utcNow, string by)
    {
        // The ledger is keyed by uid and is appended even when no snapshot pin has this uid; in
        // that case only the ledger changes.
        if (!uut.Tests.TryGetValue(pinUid, out var Ledger))
        {
            Ledger = [];
            uut.Tests[pinUid] = Ledger;
        }
        // Orphaned is null rather than false for live pins, so Save omits it. PlanRev stamps which
        // snapshot the verdict was taken against.
        Ledger.Add(new WelvalixUutPinTest
        {
            At = utcNow,
            By = by,
            Verdict = verdict,
            MatchValue = matchValue,
            DutSignature = dutSignature,
            PlanRev = uut.PlanRev,
            Orphaned = uut.OrphanedPinUids.Contains(pinUid) ? true : null,
        });
        foreach (var LivePin in uut.Plan.Pins)
        {
            if (LivePin.Uid != pinUid)
                continue;
            // The comparison is exact and case-sensitive: only "good" gives Good, so "GOOD" or any
            // other text gives Bad.
            LivePin.Status = verdict == "good" ? WelvalixPlanPinStatus.Good : WelvalixPlanPinStatus.Bad;
            LivePin.LastMatchValue = matchValue;
            LivePin.LastDutSignature = dutSignature;
            // Returning stops after the first uid match, so later pins with a repeated uid keep
            // their old results.
            return;
        }
    }

    /// <summary>
    /// Resets a UUT's plan copy back to a pristine scan via <see cref="ResetCurrentResults"/> and
    /// records one <c>"retest"</c> audit event carrying <paramref name="utcNow"/> and
    /// <paramref name="by"/>. Never touches the test history, golden truths, flags, amendments or
    /// orphan tracking — only the current results.
    /// </summary>
    public static void ArchiveAndReset(WelvalixUutFile uut, string utcNow, string by,
        string detail = "results reset for repaired-UUT retest")
    {
        // PlanRev is left unchanged, which holds because the normalised fingerprint already
        // ignores the results cleared here.
        ResetCurrentResults(uut.Plan);
        uut.Audit.Add(new WelvalixUutAuditEvent
        {
            At = utcNow,
            By = by,
            Kind = "retest",
            Detail = detail,
        });
    }

    /// <summary>
    /// Records that this UUT's golden for <paramref name="pinUid"/> was amended away from the
    /// carried-forward master, by appending an <see cref="WelvalixUutAmendment"/> (the durable,
    /// saved record) and an <c>"amend"</c> audit event.
    /// </summary>
    public static void RecordGoldenAmend(WelvalixUutFile uut, string pinUid, string note, string utcNow, string by)
    {
        // Only logs the amendment; no pin's golden signature is changed here. Calling this twice
        // for one pin adds two entries.
        uut.Amendments.Add(new WelvalixUutAmendment { PinUid = pinUid, At = utcNow, By = by, Note = note });
        uut.Audit.Add(new WelvalixUutAuditEvent
        {
            At = utcNow,
            By = by,
            Kind = "amend",
            Detail = "golden amended for pin " + pinUid + " (this UUT only): " + note,
        });
    }

    /// <summary>True iff this UUT carries an amendment for <paramref name="pinUid"/> — keyed by
    /// uid.</summary>
    public static bool IsAmended(WelvalixUutFile uut, string pinUid)
    {
        // A linear scan with ordinal uid comparison; a uid amended several times matches on its
        // first entry.
        foreach (var Amendment in uut.Amendments)
            if (Amendment.PinUid == pinUid)
                return true;
        return false;
    }

    /// <summary>
    /// Resets current results: every Good / Bad pin becomes Untested, and every pin's last match
    /// value and last DUT signature are cleared. NEVER touches golden truths, identity, flags, or
    /// orphan status.
    /// </summary>
    public static void ResetCurrentResults(WelvalixPlanFile plan)
    {
        foreach (var Pin in plan.Pins)
        {
            // Other statuses survive the reset. Rebase relies on this: it drops a carried result
            // when the master pin still holds such a status.
            if (Pin.Status is WelvalixPlanPinStatus.Good or WelvalixPlanPinStatus.Bad)
                Pin.Status = WelvalixPlanPinStatus.Untested;
            Pin.LastMatchValue = null;
            Pin.LastDutSignature = null;
        }
    }
}
