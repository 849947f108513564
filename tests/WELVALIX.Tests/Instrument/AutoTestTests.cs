// Auto and manual test, capture: WelvalixAutoRunner fed synthetic frames labelled by
// WelvalixActivityDetector, verdicts recorded into the UUT; walk rules, the probe sequencer.
using WELVALIX.Instrument.Protocol;
using WELVALIX.Instrument.TestPlan;
using A = WELVALIX.Instrument.Protocol.WelvalixActivity;
using Act = WELVALIX.Instrument.Protocol.WelvalixProbeAction;
using Ph = WELVALIX.Instrument.Protocol.WelvalixProbePhase;
using T = WELVALIX.Instrument.Protocol.WelvalixDetectorThresholds;

namespace WELVALIX.Tests.Instrument;

public class AutoTestTests
{
    /// <summary>A probe: every frame is labelled by an activity detector, then handed to the runner.</summary>
    private sealed class Probe(WelvalixAutoRunner runner)
    {
        /// <summary>
        /// The detector keeps state from frame to frame. StableCount is read after Update, so it
        /// includes the frame just labelled.
        /// </summary>
        private readonly WelvalixActivityDetector _detector = new();

        private void Feed((double[] V, double[] I) curve)
        {
            var frame = Curves.Frame(curve);
            // Each frame is labelled with the default open-circuit and stable percentages. The
            // runner then gets the label, the current stable count and the frame itself.
            runner.OnFrame(_detector.Update(frame, T.OpenCircuitDefaultPercent, T.StableDefaultPercent), _detector.StableCount, frame);
        }

        /// <summary>Lift, hold the probe on a part, lift again.</summary>
        public void Touch((double[] V, double[] I) curve)
        {
            // The open frame first makes the touch start from open, as the sequencer expects.
            // Three frames more than the default settle delay are then held on the curve before
            // the probe is lifted.
            Feed(Curves.Open());
            for (int k = 0; k < T.SettleDelayDefaultCycles + 3; k++) Feed(curve);
            Feed(Curves.Open());
        }
    }

    /// <summary>A runner on the UUT's plan whose judged pins go into the UUT, as the coordinator does; log gets "pin:verdict" and "done".</summary>
    private static (WelvalixAutoRunner, WelvalixUutFile, List<string>) OnUut()
    {
        // The sample plan walks pins A, B and C in order under serial S001.
        var uut = WelvalixUutLifecycle.CreateFrom(Plans.Sample(), "board.ept", "S001", "t0", "op");
        var log = new List<string>();
        var runner = new WelvalixAutoRunner();
        // On each judged pin, Good becomes "good" and any other status becomes "bad". The verdict
        // is recorded with the pin's last match value, or 0 if there is none, and its last DUT
        // signature.
        runner.PinUpdated += uid =>
        {
            var pin = uut.Plan.Pins.Single(p => p.Uid == uid);
            var verdict = pin.Status == WelvalixPlanPinStatus.Good ? "good" : "bad";
            log.Add(uid + ":" + verdict);
            WelvalixUutLifecycle.RecordTest(uut, uid, verdict, pin.LastMatchValue ?? 0, pin.LastDutSignature!, "t", "op");
        };
        runner.RunComplete += () => log.Add("done");
        return (runner, uut, log);
    }

    [Fact]
    public void Auto_test_passes_matching_pins_fails_a_different_curve_and_steps_back()
    {
        var (runner, uut, log) = OnUut();
        // The test starts with the default settle cycles and the default golden-versus-live
        // threshold.
        runner.Start(WelvalixAutoMode.Test, uut.Plan, T.SettleDelayDefaultCycles, T.GoldenVsLiveDefaultPercent);
        var probe = new Probe(runner);

        probe.Touch(Curves.Resistor());
        // The short on B fails and still moves the cursor on to C. StepBack then returns it to B
        // for a retest.
        probe.Touch(Curves.Short());
        Assert.Equal("C", runner.CursorPinUid);
        runner.StepBack();
        Assert.Equal("B", runner.CursorPinUid);
        probe.Touch(Curves.Resistor());
        probe.Touch(Curves.Resistor());

        Assert.Equal(new[] { "A:good", "B:bad", "B:good", "C:good", "done" }, log);
        Assert.Equal(new[] { "bad", "good" }, WelvalixUutHistory.For(uut, "B").Select(t => t.Verdict));
        // Tests["B"][0] is the failing short, and its match value lies above the threshold.
        Assert.True(uut.Tests["B"][0].MatchValue > T.GoldenVsLiveDefaultPercent);
        Assert.All(uut.Plan.Pins, p => Assert.Equal(WelvalixPlanPinStatus.Good, p.Status));
    }

    [Fact]
    public void Manual_test_retests_one_pin_and_never_moves_on()
    {
        var (runner, uut, log) = OnUut();
        runner.StartManualTest(uut.Plan, "B", T.SettleDelayDefaultCycles, T.GoldenVsLiveDefaultPercent);
        var probe = new Probe(runner);

        probe.Touch(Curves.Short());
        probe.Touch(Curves.Resistor());
        // In manual mode the cursor stays on B, and StepBack leaves both the cursor and the mode
        // as they were.
        runner.StepBack();

        Assert.Equal(new[] { "B:bad", "B:good" }, log);
        Assert.Equal(("B", WelvalixAutoMode.ManualTest), (runner.CursorPinUid, runner.Mode));
    }

    [Fact]
    public void Manual_test_started_while_the_walk_waits_on_a_common_pin_tests_its_pin()
    {
        var (runner, uut, log) = OnUut();
        // Making B a Common pin means the walk pauses on B once A has passed.
        uut.Plan.Pins[1].Kind = WelvalixPlanPinKind.Common;
        runner.Start(WelvalixAutoMode.Test, uut.Plan, T.SettleDelayDefaultCycles, T.GoldenVsLiveDefaultPercent);
        var probe = new Probe(runner);
        probe.Touch(Curves.Resistor());
        Assert.Equal("B", runner.PendingCommonPinUid);

        // Starting a manual test on C clears the pending common pin, and the short judged next is
        // C's.
        runner.StartManualTest(uut.Plan, "C", T.SettleDelayDefaultCycles, T.GoldenVsLiveDefaultPercent);
        probe.Touch(Curves.Short());

        Assert.Equal(new[] { "A:good", "C:bad" }, log);
        Assert.Null(runner.PendingCommonPinUid);
    }

    [Fact]
    public void Capture_walk_skips_no_test_and_skip_short_pins_and_pauses_on_a_common_pin()
    {
        var plan = new WelvalixPlanFile
        {
            Pins = { Plans.Pin("U1-1", "U1", 1), Plans.Pin("U1-2", "U1", 2), Plans.Pin("GND", "GND", 1), Plans.Pin("U2-1", "U2", 1), Plans.Pin("U2-2", "U2", 2) },
        };
        plan.Pins[1].NoTest = true;
        plan.Pins[2].Kind = WelvalixPlanPinKind.Common;
        plan.Pins[3].SkipShort = true;
        var events = new List<string>();
        var runner = new WelvalixAutoRunner();
        runner.CommonReached += events.Add;
        runner.RunComplete += () => events.Add("done");
        // The walk runs in capture mode, with a settle of 3 cycles and a 1.5 threshold. Each Touch
        // holds for longer than that.
        runner.Start(WelvalixAutoMode.Capture, plan, 3, 1.5);
        var probe = new Probe(runner);

        probe.Touch(Curves.Resistor());
        // The walk skips U1-2, which is NoTest, and pauses on GND. Acknowledging then skips U2-1,
        // which is SkipShort, and lands on U2-2.
        probe.Touch(Curves.Short());                  // ignored while paused on GND
        runner.AcknowledgeCommon();
        Assert.Equal("U2-2", runner.CursorPinUid);
        probe.Touch(Curves.Short());

        Assert.Equal(new[] { "GND", "done" }, events);
        Assert.Equal(Curves.Resistor().I, plan.Pins[0].GoldenSignature!.I);
        Assert.Equal(Curves.Short().I, plan.Pins[4].GoldenSignature!.I);
        Assert.Equal(1000.0, plan.Pins[4].GoldenSignature!.ResistanceOhms);
        // Pins 1 to 3 are U1-2, GND and U2-1, and none of them is captured.
        Assert.All(plan.Pins.Skip(1).Take(3), p => Assert.Null(p.GoldenSignature));
    }

    [Theory]
    [InlineData(Ph.WaitOpen, A.Stable, 9, 0, 0, false, Ph.WaitOpen, Act.None)]           // a touch starts from open
    [InlineData(Ph.WaitStable, A.Stable, 4, 0, 0, false, Ph.WaitStable, Act.None)]        // not settled yet
    [InlineData(Ph.WaitHold, A.Stable, 5, 2, 2, false, Ph.WaitRelease, Act.Act)]
    [InlineData(Ph.WaitHold, A.OpenCircuit, 0, 0, 2, false, Ph.WaitOpen, Act.None)]       // lifted before the hold: no act
    [InlineData(Ph.WaitRecapture, A.Stable, 6, 0, 0, true, Ph.WaitRecapture, Act.None)]   // continuous: one act per stable spell
    [InlineData(Ph.WaitRecaptureArmed, A.Stable, 5, 0, 0, true, Ph.WaitRecapture, Act.Act)]
    public void Probe_sequencer_acts_once_per_settled_touch(Ph phase, A activity, int stable, int tight, int hold, bool continuous, Ph next, Act action)
        => Assert.Equal((next, action), WelvalixProbeSequencer.Step(phase, activity, stable, 5, tight, hold, continuous: continuous));
}
