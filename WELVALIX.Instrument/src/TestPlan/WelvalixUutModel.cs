namespace WELVALIX.Instrument.TestPlan;
using System.Text.Json.Serialization;

/// <summary>
/// A .uut = the complete scanned plan + live results for one physical board (serial-bound), with a
/// resident test-history ledger. Carries its own full plan snapshot and rebases from a rev-mismatched
/// master via <see cref="WelvalixUutRebase.Rebase"/>.
/// </summary>
public sealed class WelvalixUutFile
{
    /// <summary>Schema version of the plan-shaped body; start at 1.</summary>
    public int SchemaVersion { get; set; } = 1;
    /// <summary>Board identity = the bare serial; a .uut is serial-bound. e.g. "S001".</summary>
    public string Serial { get; set; } = "";
    /// <summary>Path to the master plan this UUT was created from.</summary>
    public string PlanRef { get; set; } = "";
    /// <summary>Rev of the plan snapshot (<see cref="WelvalixPlanRev.ComputeNormalised"/>), set on creation and rebase.</summary>
    public string PlanRev { get; set; } = "";
    /// <summary>Creation timestamp.</summary>
    public string CreatedAt { get; set; } = "";
    /// <summary>Operator.</summary>
    public string CreatedBy { get; set; } = "";
    /// <summary>The scanned plan snapshot — same shape as a plan file.</summary>
    public WelvalixPlanFile Plan { get; set; } = new();
    /// <summary>Test history per pin uid (newest appended).</summary>
    public Dictionary<string, List<WelvalixUutPinTest>> Tests { get; set; } = new();
    /// <summary>Pin uids the last rebase carried here but master dropped — kept, not dropped.</summary>
    public List<string> OrphanedPinUids { get; set; } = new();
    /// <summary>The per-board golden amendments this UUT applied on top of the carried-forward
    /// master: which pin, when/by whom, and why. Persisted with the board, beside the audit trail.</summary>
    public List<WelvalixUutAmendment> Amendments { get; set; } = new();
    /// <summary>Generic event log: created/rebase/amend/retest — the "who/when" record beside the results ledger.</summary>
    public List<WelvalixUutAuditEvent> Audit { get; set; } = new();
}

/// <summary>
/// One per-pin test. <see cref="PlanRev"/> is this UUT's own snapshot rev at that moment.
/// <see cref="DutSignature"/> is the measurement payload.
/// </summary>
public sealed class WelvalixUutPinTest
{
    /// <summary>Timestamp.</summary>
    public string At { get; set; } = "";
    /// <summary>Operator.</summary>
    public string By { get; set; } = "";
    /// <summary>"good" or "bad".</summary>
    public string Verdict { get; set; } = "";
    /// <summary>Measured similarity/match value.</summary>
    public double MatchValue { get; set; }
    /// <summary>Rev of this UUT's snapshot at the time of this test.</summary>
    public string PlanRev { get; set; } = "";
    /// <summary>Measurement payload: this test's DUT signature.</summary>
    public WelvalixPlanSignature? DutSignature { get; set; }
    /// <summary>Marks tests recorded against a pin that was orphaned by a rebase.</summary>
    public bool? Orphaned { get; set; }
}

/// <summary>A generic event log entry (kind: created | rebase | amend | retest).</summary>
public sealed class WelvalixUutAuditEvent
{
    /// <summary>Timestamp.</summary>
    public string At { get; set; } = "";
    /// <summary>Operator.</summary>
    public string By { get; set; } = "";
    /// <summary>created | rebase | amend | retest.</summary>
    public string Kind { get; set; } = "";
    /// <summary>The one-line human-readable summary of the event.</summary>
    public string Detail { get; set; } = "";
}

/// <summary>
/// One per-board golden amendment, stored on the UUT itself: which pin, when, who, and the reason.
/// The amended golden is kept through rebases. The same event is also appended to
/// <see cref="WelvalixUutFile.Audit"/>; <see cref="WelvalixUutLifecycle.ArchiveAndReset"/> clears results,
/// never amendments.
/// </summary>
public sealed class WelvalixUutAmendment
{
    /// <summary>Uid of the amended pin — identity, not name.</summary>
    public string PinUid { get; set; } = "";
    /// <summary>Timestamp.</summary>
    public string At { get; set; } = "";
    /// <summary>Operator.</summary>
    public string By { get; set; } = "";
    /// <summary>Reason (short) — why the golden was amended.</summary>
    public string Note { get; set; } = "";
}
