// AutomationEngine runs workflow JSON through a caller's IAutomationContext, joined to the
// MessageBus by MessageBusAutomationBridge. Run-sequence JSON, complete-on rules, flat
// requests and instrument headers. CalWorkflowCompiler turns a step table into a workflow.
using System.Text.Json;
using WELVALIX.Core.Automation;
using WELVALIX.Core.Calibration;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Recording;

namespace WELVALIX.Tests.Core;

public sealed class AutomationTests
{
    /// <summary>
    /// Records what the engine asks for: MeasureAsync always returns 0.42, evaluation passes when
    /// the data is at most the step's max, and only the predicate "noProbe" skips.
    /// </summary>
    private sealed class FakeContext : IAutomationContext
    {
        public readonly List<string> Configured = [];
        public readonly Dictionary<string, object?> Recorded = [];
        public int Shutdowns;

        public Task ConfigureAsync(ConfigureStep step, CancellationToken ct) => Do(() => Configured.Add(string.Join(",", step.Set.Keys)));
        public Task<WaitResult> WaitForConditionAsync(WorkflowStep step, CancellationToken ct) => Task.FromResult(WaitResult.Met);
        public Task<object> MeasureAsync(MeasureStep step, CancellationToken ct) => Task.FromResult<object>(0.42);
        /// <summary>
        /// Step params come from JSON, so max is read as a JsonElement; with a measured 0.42 and a
        /// max of 0.4 the evaluation returns false.
        /// </summary>
        public Task<bool> EvaluateAsync(EvaluateStep step, object data, CancellationToken ct)
            => Task.FromResult((double)data <= ((JsonElement)step.Params["max"]!).GetDouble());
        /// <summary>
        /// Recorded is keyed by field, so a later record of the same field overwrites the earlier
        /// value.
        /// </summary>
        public Task RecordAsync(RecordStep step, object data, CancellationToken ct) => Do(() => Recorded[step.Field] = data);
        public bool ShouldSkip(SkipStep step) => step.Predicate == "noProbe";
        public Task SafeShutdownAsync() => Do(() => Shutdowns++);

        /// <summary>
        /// Runs the action synchronously and returns a completed task.
        /// </summary>
        private static Task Do(Action a)
        {
            a();
            return Task.CompletedTask;
        }
    }

    private sealed class Consumer(Action<AutomationEvent> onEvent) : IAutomationConsumer
    {
        public void OnEvent(AutomationEvent evt) => onEvent(evt);
    }

    /// <summary>Acks each operator prompt with value 100 + stepIndex, repeating the ack until the
    /// step's result shows (the engine subscribes for the ack only after publishing the prompt).</summary>
    private sealed class Operator(MessageBus bus) : IMessageConsumer
    {
        private readonly HashSet<int> _done = [];

        public void OnMessage(WelvalixMessage m)
        {
            // A message without stepIndex gets -1.
            var index = m.Fields.TryGetValue("stepIndex", out var i) ? (int)i : -1;
            // The lock is needed because OnMessage and the resend loops below run on different
            // threads.
            if (m.Type == "automation.stepResult") lock (_done) _done.Add(index);
            if (m.Type != "automation.operatorPromptShown") return;
            var ack = new WelvalixMessage
            {
                Type = "automation.operatorAck",
                Src = m.Src,
                Fields = { ["stepIndex"] = index, ["value"] = 100.0 + index },
            };
            _ = Task.Run(async () =>
            {
                // The retries are bounded at 500 × 10 ms, about five seconds, matching the test's
                // WaitAsync limit.
                for (int n = 0; n < 500 && !IsDone(index); n++)
                {
                    bus.Publish(ack);
                    await Task.Delay(10);
                }
            });
        }

        private bool IsDone(int index)
        {
            lock (_done) return _done.Contains(index);
        }
    }

    [Fact]
    public async Task EngineRunsWorkflowJsonAndDrivesTheBus()
    {
        const string json = """
            {"targetInstrument":"welvalix100","steps":[
              {"kind":"configure","set":{"voltage":5}},
              {"kind":"recording","action":"run"},
              {"kind":"measure","channel":"ch1"},
              {"kind":"evaluate","params":{"max":0.4}},
              {"kind":"record","field":"r1"},
              {"kind":"skip","predicate":"noProbe"},
              {"kind":"record","field":"r2"},
              {"kind":"recording","action":"stop"}]}
            """;
        var bus = new MessageBus();
        // Attaching the buffer adapter lets the recording steps reach a trace buffer through the
        // bus.
        new MultiTraceBufferBusAdapter(new MultiTraceBufferManager()).Attach(bus);
        var log = new BusLog();
        bus.Subscribe("auto1", log);
        var bridge = new MessageBusAutomationBridge(bus);
        var replies = new List<object>();
        // Collects the recordingState field from configReply events whose source matches SYSTEM.*.
        bridge.Subscribe("configReply", "SYSTEM.*", new Consumer(e => replies.Add(e.Fields["recordingState"])));
        var ctx = new FakeContext();
        var engine = new AutomationEngine();

        await engine.RunAsync(WorkflowJson.Deserialize(json)!, ctx, bridge, "auto1", default);

        // The run ends Done even though one step failed.
        Assert.Equal(AutomationState.Done, engine.State);
        Assert.Equal(["voltage"], ctx.Configured);
        Assert.Equal(0.42, Assert.Single(ctx.Recorded).Value);
        // The recording steps reach the buffer on the bus; its replies reach the automation consumer.
        Assert.Equal([1, 0], replies);
        // The evaluate step fails because 0.42 exceeds the max of 0.4, yet the run continues; the
        // skip step itself passes and the record after it is reported skipped, so only r1 is
        // recorded.
        Assert.Equal(["pass", "pass", "pass", "fail", "pass", "pass", "skipped", "pass"],
            log.Of("automation.stepResult").Select(m => (string)m.Fields["status"]));
        Assert.Single(log.Of("automation.complete"));
    }

    [Theory]
    [InlineData("""{"kind":"recording","action":"Run"}""", false, "automation.error", AutomationState.Error)]
    [InlineData("""{"kind":"waitForTime","ms":5000}""", true, "automation.aborted", AutomationState.Aborted)]
    public async Task FailedOrCancelledRunReportsOnTheBusAndShutsDown(string step, bool cancel, string type, AutomationState state)
    {
        var bus = new MessageBus();
        var log = new BusLog();
        bus.Subscribe("auto1", log);
        var ctx = new FakeContext();
        var engine = new AutomationEngine();
        // The double-dollar raw string makes single braces literal JSON, and the step is spliced
        // in with double braces.
        var workflow = WorkflowJson.Deserialize($$"""{"steps":[{{step}},{"kind":"record","field":"r"}]}""")!;

        // The capitalised "Run" action ends the run in Error; a token already cancelled aborts the
        // five-second wait; either way RunAsync throws.
        await Assert.ThrowsAnyAsync<Exception>(() => engine.RunAsync(
            workflow, ctx, new MessageBusAutomationBridge(bus), "auto1", new CancellationToken(cancel)));

        Assert.Equal(state, engine.State);
        // Shutdown runs exactly once, and the record step after the failing one never runs.
        Assert.Equal(1, ctx.Shutdowns);
        Assert.Empty(ctx.Recorded);
        Assert.Single(log.Of(type));
        // A second run on the same engine throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunAsync(
            workflow, ctx, new MessageBusAutomationBridge(bus), "auto1", default));
    }

    [Fact]
    public async Task ManualCalibrationWorkflowRunsWithOperatorReadingsFromTheBus()
    {
        var table = new CalStepTable([
            new CalStep(CalStepKind.DacTrim, "dac10", "Set 10 V", 10, "V", new Dictionary<string, object> { ["range"] = "10V" }),
            new CalStep(CalStepKind.AdcCapture, "adc1", "Read 1 V", 1, "V", new Dictionary<string, object>()),
        ]);
        var workflow = WorkflowJson.Deserialize(WorkflowJson.Serialize(
            CalWorkflowCompiler.Compile(table, "welvalix100.1", CalMode.Manual)))!;
        var bus = new MessageBus();
        // The operator subscribes under "cal", the id the run is given.
        bus.Subscribe("cal", new Operator(bus));
        var ctx = new FakeContext();

        await new AutomationEngine()
            .RunAsync(workflow, ctx, new MessageBusAutomationBridge(bus), "cal", default)
            .WaitAsync(TimeSpan.FromSeconds(5));

        // The first configure sets only "dut.range", from the step's range parameter; the second
        // step has no parameters, so its configure sets no keys and joins to "".
        Assert.Equal(["dut.range", ""], ctx.Configured);
        // Manual mode compiles to configure, waitForOperator, record per step, so the operator
        // waits sit at indexes 1 and 4 and are acknowledged with 101 and 104.
        Assert.Equal(101.0, ctx.Recorded["dac10"]);
        Assert.Equal(104.0, ctx.Recorded["adc1"]);
    }

    [Theory]
    [InlineData(CalMode.Auto, "configure,configure,waitForStability,measure,record,configure,waitForStability,measure,record")]
    [InlineData(CalMode.SemiAuto, "configure,configure,waitForOperator,waitForStability,measure,record,configure,waitForOperator,waitForStability,measure,record")]
    [InlineData(CalMode.Manual, "configure,waitForOperator,record,configure,waitForOperator,record")]
    public void CalibrationStepTableCompilesToStepsPerMode(CalMode mode, string kinds)
    {
        var table = new CalStepTable([
            new CalStep(CalStepKind.DacTrim, "v10", "10 V", 10, "V", new Dictionary<string, object>(), "DCV", "10"),
            new CalStep(CalStepKind.AdcCapture, "i1", "1 mA", 0.001, "A", new Dictionary<string, object>()),
        ]);

        // Auto and SemiAuto start with one extra configure before the per-step groups; Manual has
        // none and replaces stability waits and measuring with an operator wait.
        var json = WorkflowJson.Serialize(CalWorkflowCompiler.Compile(table, "welvalix100.1", mode));

        using var doc = JsonDocument.Parse(json);
        Assert.Equal("welvalix100.1", doc.RootElement.GetProperty("targetInstrument").GetString());
        Assert.Equal(kinds, string.Join(",", doc.RootElement.GetProperty("steps").EnumerateArray()
            .Select(s => s.GetProperty("kind").GetString())));
        // An empty target instrument is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => CalWorkflowCompiler.Compile(table, "", mode));
    }

    [Fact]
    public void RunSequenceRoundTripsAndSplitsIntoRequestsPerInstrument()
    {
        var headers = InstrumentHeaderBuilder.Build([
            new("u1", "CTL503", "S1"), new("u2", "CTL503", ""), new("u3", "WELVALIX100", "W9")]);
        var sequence = new RunSequence
        {
            ExperimentName = "bench",
            UtcTimestamp = "2026-05-01T12:00:00Z",
            Instruments = headers,
            Sequence = [new SequenceEntry
            {
                SequenceID = 1,
                MaxLength = 60,
                CompleteOn = [new CompleteOnClause { Event = "sweepDone", Timeout = 90, Then = "abort" }],
                Controls =
                {
                    ["setVoltage_ctl503_main"] = 5.0,
                    ["userDisplay_setVoltage_ctl503_main"] = "5 V",
                    ["setVoltage_ctl503_2"] = 7.0,
                    ["setGraphType_ctl503_main"] = "IV",
                },
            }],
        };

        var json = RunSequenceJson.Serialize(sequence);
        var back = RunSequenceJson.Deserialize(json)!;

        // Serialising the deserialised sequence gives identical JSON.
        Assert.Equal(json, RunSequenceJson.Serialize(back));
        // Aliases are the lower-cased model plus "_main" for its first unit and "_2" for the
        // second.
        Assert.Equal(["ctl503_main", "ctl503_2", "welvalix100_main"], back.Instruments.Select(h => h.Alias));
        // The empty serial is stored as "unknown".
        Assert.Equal("unknown", back.Instruments[1].SerialId);
        Assert.Contains("setVoltage", back.Instruments[0].AvailableControls);
        Assert.Empty(back.Instruments[2].AvailableControls);
        var entry = Assert.Single(back.Sequence);
        var requests = RunSequenceFlatRequests.From(entry, "ctl503_main").ToList();
        // Requests for ctl503_main come only from keys ending in that alias, skipping the
        // userDisplay_ key and setVoltage_ctl503_2, in Controls order.
        Assert.Equal(["setVoltage", "setGraphType"], requests.Select(r => r["action"]));
        // After deserialisation the value is a JsonElement, so it is read with GetDouble.
        Assert.Equal(5.0, ((JsonElement)requests[0]["value"]).GetDouble());
    }

    [Theory]
    [InlineData("sweepDone", "complete", 1.0, "next")]
    [InlineData("sweepDone", "user", 1.0, "repeat")]
    [InlineData("hvTrip", "", 1.0, null)]
    [InlineData("sweepDone", "complete", 30.0, "abort")]
    public void CompleteOnTakesTheFirstClauseThatApplies(string evt, string reason, double elapsed, string? expected)
    {
        CompleteOnClause[] clauses =
        [
            new() { Timeout = 30, Then = "abort" },
            new() { Event = "sweepDone", StopReason = "complete" },
            new() { Event = "sweepDone", Then = "repeat" },
        ];

        // Clauses are tried in order: at 30 s the timeout clause wins with abort even for
        // sweepDone; at 1 s sweepDone with complete matches the second clause, whose unset Then
        // gives "next"; reason "user" falls to the third, repeat; hvTrip matches none and gives
        // null.
        Assert.Equal(expected, CompleteOnEvaluator.Evaluate(clauses, evt, reason, elapsed));
    }
}
