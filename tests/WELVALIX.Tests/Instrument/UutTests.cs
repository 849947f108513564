// UUT documents: create from a plan, record, save/load, history, retest, amend,
// diff against a changed master and rebase; the plan locator and the .uut load checks.
using WELVALIX.Instrument.TestPlan;
using S = WELVALIX.Instrument.TestPlan.WelvalixPlanPinStatus;

namespace WELVALIX.Tests.Instrument;

public class UutTests
{
    private static WelvalixPlanSignature Dut() => Plans.Golden(Curves.Resistor());

    private static WelvalixUutFile NewUut(WelvalixPlanFile plan) => WelvalixUutLifecycle.CreateFrom(plan, "board.ept", "S001", "t0", "op");

    /// <summary>
    /// The first test goes through the whole file round trip: it saves a plan to a temporary folder
    /// and loads it back as master, so the UUT's PlanRef is a real path.
    /// </summary>
    [Fact]
    public void New_uut_records_results_saves_loads_shows_history_and_resets_for_retest()
    {
        using var dir = new TempDir();
        var planPath = dir.File("board.ept");
        WelvalixPlanJsonWriter.Save(Plans.Sample(), planPath);
        // Master comes from the reader rather than straight from Plans.Sample(), so the UUT is
        // created from exactly what a loaded plan holds.
        var master = WelvalixPlanReader.Load(planPath)!;
        var uut = WelvalixUutLifecycle.CreateFrom(master, planPath, "S001", "2025-09-14T08:00:00Z", "op");
        // The suggested name is built from the plan name, the serial and the UTC time with colons
        // turned into hyphens, and it sits in the plan's folder; the assertions below expect
        // Board_S001_2025-09-14T08-14-07Z.uut.
        var uutPath = WelvalixUutFilenamer.Suggest(planPath, master.PlanName, "S001", new DateTime(2025, 9, 14, 8, 14, 7, DateTimeKind.Utc));

        // Only A and B get results; the third pin stays Untested, which gives the expected
        // statuses Good, Bad, Untested.
        WelvalixUutLifecycle.RecordTest(uut, "A", "good", 0.2, Dut(), "2025-09-14T08:14:00Z", "op");
        WelvalixUutLifecycle.RecordTest(uut, "B", "bad", 7.5, Dut(), "2025-09-14T08:15:00Z", "op");
        WelvalixUutJson.Save(uut, uutPath);
        var back = WelvalixUutJson.Load(uutPath)!;

        Assert.Equal(dir.File("Board_S001_2025-09-14T08-14-07Z.uut"), uutPath);
        Assert.Null(WelvalixPlanReader.Load(uutPath));                 // a .uut is not a plan
        Assert.Equal(("S001", planPath, uut.PlanRev), (back.Serial, back.PlanRef, back.PlanRev));
        Assert.Equal(new[] { S.Good, S.Bad, S.Untested }, back.Plan.Pins.Select(p => p.Status));
        // History.For returns one pin's recorded tests; B was tested once, so Single both checks
        // that count and unwraps the entry.
        var test = Assert.Single(WelvalixUutHistory.For(back, "B"));
        Assert.Equal(("bad", uut.PlanRev), (test.Verdict, test.PlanRev));
        // The label ends in two spaces and the verdict in upper case, so "bad" is shown as "
        // BAD".
        Assert.EndsWith("  BAD", WelvalixUutHistory.Label(test));
        Assert.False(WelvalixUutDiff.Summarize(back, master).HasDifferences);   // results never move the rev

        // The reset clears every pin's status and last match value but keeps the recorded tests,
        // and it appends a "retest" audit entry after "created".
        WelvalixUutLifecycle.ArchiveAndReset(back, "2025-09-15T08:00:00Z", "op");

        Assert.All(back.Plan.Pins, p => Assert.Equal((S.Untested, (double?)null), (p.Status, p.LastMatchValue)));
        Assert.Equal(2, back.Tests.Count);
        Assert.Equal(new[] { "created", "retest" }, back.Audit.Select(a => a.Kind));
        Assert.All(master.Pins, p => Assert.Equal(S.Untested, p.Status));
    }

    [Fact]
    public void Changed_master_is_diffed_and_the_uut_rebased_onto_it()
    {
        var uut = NewUut(Plans.Sample());
        foreach (var (pin, verdict, match) in new[] { ("A", "good", 0.1), ("B", "good", 0.2), ("C", "bad", 9.0) })
            WelvalixUutLifecycle.RecordTest(uut, pin, verdict, match, Dut(), "t1", "op");
        // The object itself is kept, so later on Assert.Same can show that the rebase archived
        // this exact golden instead of a copy.
        var oldGoldenB = uut.Plan.Pins[1].GoldenSignature!;
        // v2: A unchanged, B's golden re-captured, C and its component U1 dropped, D added.
        var v2 = Plans.Sample();
        v2.Pins[1].GoldenSignature = Plans.Golden(Curves.Short());
        v2.Pins.RemoveAt(2);
        v2.Components.RemoveAt(1);
        v2.Pins.Add(Plans.Pin("D", "R1", 3, Plans.Golden(Curves.Resistor())));

        // Summarize reports one line per kind of change with its count: D added, C removed, and
        // B's golden re-captured.
        Assert.Equal(new[] { "1x Pin added", "1x Pin removed", "1x Golden signature changed" }, WelvalixUutDiff.Summarize(uut, v2).Lines());

        var r = WelvalixUutRebase.Rebase(uut, v2, "t2", "op");

        // Each count is one: A is carried, B's old golden is archived, C is orphaned and D is new.
        Assert.Equal((1, 1, 1, 1), (r.NewPins, r.OrphanedPins, r.CarriedPins, r.ArchivedGoldens));
        Assert.Equal(WelvalixUutRebase.MasterRev(v2), uut.PlanRev);
        // The pins follow master's order (A, B, D), and the orphan C is appended after them.
        Assert.Equal(new[] { "A", "B", "D", "C" }, uut.Plan.Pins.Select(p => p.Uid));
        var pins = uut.Plan.Pins.ToDictionary(p => p.Uid);
        Assert.Equal((S.Good, 0.1), (pins["A"].Status, pins["A"].LastMatchValue));
        // B was judged against the old golden: reset, old golden archived, its DUT kept.
        Assert.Equal(S.Untested, pins["B"].Status);
        Assert.Same(oldGoldenB, Assert.Single(pins["B"].History));
        Assert.NotNull(pins["B"].LastDutSignature);
        // C stays as an orphan, with its result and component.
        Assert.Equal(new[] { "C" }, uut.OrphanedPinUids);
        Assert.Equal(S.Bad, pins["C"].Status);
        Assert.Contains(uut.Plan.Components, c => c.Uid == "U1");
        // Once rebased, the UUT matches v2 even though the orphan C is still held, so orphans do
        // not count as differences.
        Assert.False(WelvalixUutDiff.Summarize(uut, v2).HasDifferences);
        WelvalixUutLifecycle.RecordTest(uut, "C", "good", 0, Dut(), "t3", "op");
        // Recording on an orphan still works; the newest entry in C's test list is flagged
        // Orphaned.
        Assert.True(uut.Tests["C"][^1].Orphaned);
    }

    [Fact]
    public void Amended_golden_is_recorded_and_survives_a_rebase()
    {
        var uut = NewUut(Plans.Sample());
        var amended = Plans.Golden(Curves.Sine(2.4, 0.0026));
        // The golden is replaced on the UUT's own plan first; RecordGoldenAmend then logs the note
        // and an "amend" audit entry for pin A.
        uut.Plan.Pins[0].GoldenSignature = amended;
        WelvalixUutLifecycle.RecordGoldenAmend(uut, "A", "replaced R1", "t1", "op");
        var v2 = Plans.Sample();
        // Master also changes A's golden, so the rebase meets a pin whose golden was amended
        // locally and changed upstream.
        v2.Pins[0].GoldenSignature = Plans.Golden(Curves.Short());

        var r = WelvalixUutRebase.Rebase(uut, v2, "t2", "op");

        Assert.True(WelvalixUutLifecycle.IsAmended(uut, "A"));
        Assert.Equal("replaced R1", Assert.Single(uut.Amendments).Note);
        Assert.Equal(new[] { "created", "amend", "rebase" }, uut.Audit.Select(a => a.Kind));
        Assert.Equal(1, r.AmendedKept);
        // The amended golden stays current, while master's new Short golden goes into A's history,
        // which is checked through its current array.
        Assert.Same(amended, uut.Plan.Pins[0].GoldenSignature);
        Assert.Equal(Curves.Short().I, Assert.Single(uut.Plan.Pins[0].History).I);   // master's golden is archived

        // The amendment is no difference from master, and rebasing again archives nothing twice.
        Assert.Empty(WelvalixUutDiff.Summarize(uut, v2).Lines());
        // A second rebase onto the same master must leave the history at one entry, not archive
        // master's golden again.
        WelvalixUutRebase.Rebase(uut, v2, "t3", "op");
        Assert.Single(uut.Plan.Pins[0].History);
    }

    /// <summary>
    /// The resolve order is: the stored path if it exists, else a file of the same name beside the
    /// UUT, and only if that file's id equals the plan id; otherwise null.
    /// </summary>
    [Theory]
    [InlineData("/old/board.ept", "PLAN0001", "/old/board.ept")]      // stored path still good
    [InlineData("/gone/board.ept", "PLAN0001", "/uuts/board.ept")]    // the same plan beside the UUT
    [InlineData("/gone/board.ept", "OTHER", null)]                    // the sibling is another plan
    [InlineData("/gone/other.ept", "PLAN0001", null)]
    public void Uut_plan_locator_falls_back_to_the_same_plan_beside_the_uut(string planRef, string siblingId, string? expected)
    {
        // A fake file system: only these two paths exist, and the lambdas passed in stand for the
        // existence and id lookups.
        var existing = new HashSet<string> { "/old/board.ept", "/uuts/board.ept" };

        Assert.Equal(expected, WelvalixUutPlanLocator.Resolve(planRef, "/uuts/S001.uut", existing.Contains, "PLAN0001", _ => siblingId));
    }

    /// <summary>
    /// Malformed JSON, an empty object and an explicit null plan all give null instead of throwing;
    /// the last row shows that keys match regardless of case.
    /// </summary>
    [Theory]
    [InlineData("{}", false)]
    [InlineData("not json", false)]
    [InlineData("{\"serial\":\"S1\",\"plan\":null}", false)]
    [InlineData("{\"Serial\":\"S1\",\"tests\":null,\"audit\":null}", true)]
    public void Uut_load_needs_a_serial_and_a_plan(string json, bool loads)
    {
        var uut = WelvalixUutJson.FromJsonString(json);

        Assert.Equal(loads, uut != null);
        // A loaded UUT never has null Tests or Audit, even when the JSON gives null for both.
        if (uut != null) Assert.True(uut.Tests != null && uut.Audit != null);
    }
}
