// The recording chain built with the Core classes the way MainWindow's constructor builds it
// (MessageBus, buffer manager + bus adapter, pause gate, session-file consumer and lifecycle,
// buffer store, playback controller + transport adapter); the UI dispatcher is a FIFO queue.
// automation.start messages on the bus land in runs/ through WorkflowAuditWriter.
using WELVALIX.Core.Automation;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Recording;
using WELVALIX.Core.Session;
using WELVALIX.Core.UI;

namespace WELVALIX.Tests.Core;

public sealed class RecordingChainTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own root folder.
    /// </summary>
    private readonly TempDir _tmp = new();

    public RecordingChainTests()
    {
        // Install layout, so WelvalixRootResolver.FindRoot accepts the folder as the root.
        Directory.CreateDirectory(_tmp.Sub("settings"));
        Directory.CreateDirectory(_tmp.Sub("instruments"));
    }

    public void Dispose() => _tmp.Dispose();

    /// <summary>
    /// Wires the recording components onto one bus. A FIFO queue stands in for the UI dispatcher,
    /// and Verb and Playback drain it after each publish so that queued work has run before the
    /// test asserts.
    /// </summary>
    private sealed class Chain
    {
        public readonly MessageBus Bus = new();
        public readonly string SessionDir;
        public readonly BusLog Transport = new();
        private readonly Queue<Action> _ui = new();
        private readonly MultiTraceBufferStore _store;
        /// <summary>
        /// Clock for session file names. Each call of the name factory moves it on one second, so
        /// from a 12:00:00 start the first file ends in 120001Z and the next in 120002Z.
        /// </summary>
        private DateTime _utc;

        public Chain(string baseDir, DateTime utc)
        {
            _utc = utc;
            // The router is not kept; the test relies only on what its constructor does to Bus.
            _ = new ConnectionRouter(Bus);
            var mgr = new MultiTraceBufferManager();
            var root = WelvalixRootResolver.FindRoot(baseDir);
            // MainWindow creates this folder (results/default before settings load) the same way.
            SessionDir = SessionDirInitializer.EnsureExperimentResultsDir(
                root, Path.Combine(baseDir, "experiments", "default.json"));
            var consumer = new SessionFileConsumer(false);
            // The gate is subscribed to every source ("*") below, between the buffer manager and
            // the file consumer; it is what keeps a sample published while paused out of the file.
            var gate = new SystemPauseGate(mgr, consumer);
            _ = new BufferSessionFileLifecycle(mgr,
                () => Path.Combine(SessionDir, $"system_{_utc = _utc.AddSeconds(1):yyyyMMdd'T'HHmmss'Z'}.jsonl"),
                consumer.Start, consumer.Stop, _ui.Enqueue);
            new MultiTraceBufferBusAdapter(mgr).Attach(Bus);
            Bus.Subscribe("*", gate);
            _store = new MultiTraceBufferStore(Bus);
            _store.Attach();
            var playback = new SystemPlaybackController(_store.LoadRecordedSession,
                JsonlWelvalixMessageLoader.LoadFile,
                () => SessionFileLister.List(SessionDir, "system"),
                name => Path.Combine(SessionDir, name), _ui.Enqueue);
            // Playback hears recording state changes; the test relies on this for Stop reloading
            // the newest session.
            mgr.StateChanged += playback.OnRecordingStateChanged;
            // Transport captures what the transport adapter publishes, so ShownFile can read the
            // latest currentFile.
            Bus.Subscribe(SystemTransportBusAdapter.BusSource, Transport);
            new SystemTransportBusAdapter(playback).Attach(Bus);
            // Loads the newest session already in SessionDir; the last assertion of the test
            // checks this with a second Chain.
            playback.StartupAutoLoad();
        }

        public void Verb(Action<IInstrumentBusPublisher, string> publish)
        {
            // The verb is published under the buffer adapter's own source name.
            publish(Bus, MultiTraceBufferBusAdapter.BusSource);
            while (_ui.TryDequeue(out var a)) a();
        }

        public void Playback(string action)
        {
            Bus.PublishConfigRequest(SystemTransportBusAdapter.BusSource,
                new Dictionary<string, object> { ["action"] = action });
            while (_ui.TryDequeue(out var a)) a();
        }

        /// <summary>
        /// Samples go in as ch1_current from welvalix100.1, and Ch1 reads them back from channel
        /// ch1 of that source.
        /// </summary>
        public void Measure(double amps) => Bus.Publish(new WelvalixMessage
        {
            T = WelvalixMessage.NowMicroseconds(),
            Type = "measurement",
            Src = "welvalix100.1",
            Fields = { ["ch1_current"] = amps },
        });

        /// <summary>
        /// The window covers all times, so every stored ch1 value comes back.
        /// </summary>
        public double[] Ch1() => _store.GetWindow("welvalix100.1", "ch1", double.MinValue, double.MaxValue).Y;

        /// <summary>
        /// currentFile of the last transport message; [^1] throws if none was published.
        /// </summary>
        public object ShownFile => Transport.Of(SystemTransportBusAdapter.TransportType)[^1].Fields["currentFile"];
    }

    [Fact]
    public void RecordingVerbsWriteSessionFilesThatPlaybackLoadsBack()
    {
        var start = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var chain = new Chain(_tmp.Path, start);
        // First session: run, sample 1, pause, sample 2 (gated out), run, sample 3, stop. A second
        // session then holds only sample 4.
        chain.Verb(RecordingVerbBusPublisher.PublishRun);
        chain.Measure(1);
        chain.Verb(RecordingVerbBusPublisher.PublishPause);
        chain.Measure(2);
        chain.Verb(RecordingVerbBusPublisher.PublishRun);
        chain.Measure(3);
        chain.Verb(RecordingVerbBusPublisher.PublishStop);
        chain.Verb(RecordingVerbBusPublisher.PublishRun);
        chain.Measure(4);
        chain.Verb(RecordingVerbBusPublisher.PublishStop);

        const string first = "system_20260501T120001Z.jsonl", second = "system_20260501T120002Z.jsonl";
        Assert.Equal(_tmp.Sub("results", "default"), chain.SessionDir);
        // The lister returns files newest first.
        Assert.Equal([second, first], SessionFileLister.List(chain.SessionDir, "system"));
        // The pause gate kept the paused sample out of the file.
        var recorded = JsonlWelvalixMessageLoader.LoadFile(Path.Combine(chain.SessionDir, first));
        Assert.Equal(2, recorded.Count(m => m.Type == "measurement"));

        // Stop reloads the newest session; the transport verbs step through the folder.
        Assert.Equal([4.0], chain.Ch1());
        // navOlder steps to the older file, which holds 1 and 3.
        chain.Playback("playback.navOlder");
        Assert.Equal([1.0, 3.0], chain.Ch1());
        Assert.Equal(first, chain.ShownFile);
        chain.Playback("playback.navNewer");
        Assert.Equal([4.0], chain.Ch1());
        // live clears the shown file name to "".
        chain.Playback("playback.live");
        Assert.Equal("", chain.ShownFile);

        // A fresh start auto-loads the newest recording.
        Assert.Equal([4.0], new Chain(_tmp.Path, start.AddHours(1)).Ch1());
    }

    [Fact]
    public void AutomationStartMessagesAreWrittenToRuns()
    {
        var bus = new MessageBus();
        // The root is resolved through this delegate; the constructor made settings and
        // instruments so that FindRoot accepts the temp folder.
        using var audit = new WorkflowAuditWriter(bus, () => WelvalixRootResolver.FindRoot(_tmp.Path)!);
        var sequence = RunSequenceJson.Serialize(
            new RunSequence { ExperimentName = "bench/a", UtcTimestamp = "2026-05-01T12:00:00Z" });
        var workflow = WorkflowJson.Serialize(new Workflow { TargetInstrument = "welvalix100" });

        bus.Publish(Start("runner", "runSequence", sequence));
        bus.Publish(Start("cal:dmm/1", "workflow", workflow));
        bus.Publish(Start("seq2", "runSequence", "{}"));

        // The name comes from ExperimentName and UtcTimestamp, with '/' and ':' turned into '_';
        // the file holds exactly the published JSON.
        Assert.Equal(sequence, File.ReadAllText(_tmp.Sub("runs", "bench_a_2026-05-01T12_00_00Z.json")));
        // A workflow start is named after its source, so "cal:dmm/1" becomes cal_dmm_1, placed
        // after a prefix that the glob leaves open.
        Assert.Equal(workflow, File.ReadAllText(Assert.Single(Directory.GetFiles(_tmp.Sub("runs"), "*_cal_dmm_1.json"))));
        // A sequence with no name or timestamp is still written, named after its source.
        Assert.Single(Directory.GetFiles(_tmp.Sub("runs"), "*_seq2.json"));
    }

    /// <summary>
    /// Builds an automation.start message with the JSON under the given field key.
    /// </summary>
    private static WelvalixMessage Start(string src, string key, string json) => new()
    {
        T = WelvalixMessage.NowMicroseconds(),
        Type = "automation.start",
        Src = src,
        Fields = { [key] = json },
    };
}
