/*
 * Runs one workflow from start to finish, dispatching each step to an automation context and
 * reporting every step start, result, pause, resume and terminal outcome on a bus. RunAsync owns
 * the loop and the state. It carries the last measured value between steps so that later evaluate
 * and record steps can use it, along with a one-step skip flag set by skip steps. Pause and Resume
 * are called from other threads and reach the loop only through a volatile flag and a reset event,
 * which are checked after each step. A cancelled or failed run publishes aborted or error and
 * calls the context's safe shutdown before rethrowing.
 */
using System.Text.Json;

namespace WELVALIX.Core.Automation;

/// <summary>
/// Walks a <see cref="Workflow"/> step-by-step, dispatching to the supplied
/// <see cref="IAutomationContext"/>. Owns:
/// <list type="bullet">
///   <item>Workflow lifecycle: <see cref="AutomationState"/> transitions and
///         the safety-contract <see cref="IAutomationContext.SafeShutdownAsync"/>
///         call on every terminal exit path.</item>
///   <item>Step dispatch ordering: <see cref="IAutomationContext.ConfigureAsync"/>
///         / <see cref="IAutomationContext.WaitForConditionAsync"/> /
///         <see cref="IAutomationContext.MeasureAsync"/> /
///         <see cref="IAutomationContext.EvaluateAsync"/> /
///         <see cref="IAutomationContext.RecordAsync"/>.</item>
///   <item>Pause/resume: when <see cref="Pause"/> sets the flag the engine
///         finishes the current step, yields at the next inter-step boundary
///         in deterministic order, emits <c>automation.paused</c>, and waits
///         on a <see cref="ManualResetEventSlim"/> until
///         <see cref="Resume"/> is called.</item>
///   <item>Bus-event broadcasting of step lifecycle and terminal messages,
///         built via the canonical helpers in
///         <see cref="AutomationBusMessages"/> (the rules in
///         <c>10-system/AUTOMATION.md</c> §5).</item>
/// </list>
///
/// The engine never connects to a device on its own. Construct and connect
/// the appropriate <see cref="IAutomationContext"/> at the node-wiring
/// layer (for example <c>WELVALIX.Core.SLM.SlmAutomationContext.FromConfig</c>
/// or <c>WELVALIX.Core.SDA.SdaAutomationContext</c>), hand it to the engine, and
/// let the engine drive it. Connection ownership stays at the node layer
/// per the AUTOMATION.md §4.3.1 boundary.
///
/// Threading: one engine instance == one workflow run. The runtime calls
/// <see cref="RunAsync"/> on a worker task; the engine does NOT pump an
/// inbox loop and does NOT subscribe to scheduler messages. Pause/resume
/// comes through the dedicated <see cref="Pause"/> / <see cref="Resume"/>
/// entry points.
/// </summary>
public sealed class AutomationEngine
{
    /// <summary>Monotonic state walked by the engine. Observable from outside
    /// the engine thread (e.g. for telemetry / TUI introspection). The engine
    /// mutates this from its executing thread; observers should treat the
    /// value as eventually-consistent.</summary>
    public AutomationState State { get; private set; } = AutomationState.Idle;

    // Pause/resume: the runtime calls Pause(), which sets the flag atomically.
    // The engine reads the flag at safe inter-step boundaries (after the
    // current step finishes OR immediately after a waitFor* step resolves),
    // publishes automation.paused, then waits on _resumeSignal. Resume() sets
    // the flag (so no future inter-step boundary pauses) and signals the
    // event (so a currently-waiting engine wakes). Idempotent: calling
    // Resume() during a step that wasn't paused is a no-op.
    private readonly ManualResetEventSlim _resumeSignal = new(initialState: true);
    /// <summary>
    /// Volatile so that a Pause call on another thread is seen by the loop's check after the next
    /// step, without a lock.
    /// </summary>
    private volatile bool _pauseRequested;

    /// <summary>Request a pause at the next inter-step boundary. No-op if
    /// not running.</summary>
    public void Pause()
    {
        // Only raises the flag; nothing else happens until the loop reaches its check after the
        // current step, so a long step delays the pause.
        _pauseRequested = true;
    }

    /// <summary>Release a paused engine. No-op if not paused.</summary>
    public void Resume()
    {
        _pauseRequested = false;
        // The flag is cleared first so the loop does not pause again, then the event is set to
        // release a Wait that is already blocking. When nothing is waiting, the set leaves the
        // event open.
        _resumeSignal.Set();
    }

    /// <summary>
    /// Walk every step in <paramref name="workflow"/>, dispatching to
    /// <paramref name="context"/>. Publishes bus messages on
    /// <paramref name="bus"/> for each lifecycle boundary per
    /// AUTOMATION.md §5. Calls <see cref="IAutomationContext.SafeShutdownAsync"/>
    /// on <em>every</em> terminal exit path (success, exception, cancellation)
    /// per the §4.7 safety contract.
    ///
    /// Throws on step failure or cancellation; the engine's state and the bus
    /// stream are the canonical record of what happened. The caller (typically
    /// the node runtime) is responsible for translating exceptions into
    /// e-stop / TUI notifications per node policy.
    /// </summary>
    public async Task RunAsync(
        Workflow workflow,
        IAutomationContext context,
        IAutomationBus bus,
        string src,
        CancellationToken ct)
    {
        if (workflow is null) throw new ArgumentNullException(nameof(workflow));
        if (context is null) throw new ArgumentNullException(nameof(context));
        if (bus is null) throw new ArgumentNullException(nameof(bus));
        if (string.IsNullOrEmpty(src)) throw new ArgumentException("src must be non-empty", nameof(src));

        // State never returns to Idle once a run starts, so any second call on the same instance
        // throws here. This is true even after Done, Aborted or Error.
        if (State != AutomationState.Idle)
        {
            throw new InvalidOperationException(
                $"AutomationEngine.RunAsync called in state {State}; expected Idle. " +
                $"Each engine instance runs ONE workflow; construct a fresh engine for the next run.");
        }

        TransitionTo(AutomationState.Running, src);

        // Latest measurement captured by a `measure` step. `record` and
        // (optionally) `evaluate` steps read this.
        object? lastMeasured = null;
        // Set by a skip step and consumed by the very next step only. For example, with steps
        // [skip, measure, record] and ShouldSkip true, the measure step is reported as skipped and
        // record then runs with whatever value was captured earlier, or null.
        var skipNext = false;
        // Starts at -1, but it is always set to the loop index before any step work can throw, so
        // an error report carries a real index.
        var currentStepIndex = -1;
        // Read once before the loop. The same count is used for both the loop bound and the total
        // field in every started message.
        var total = workflow.Steps.Count;

        try
        {
            for (int i = 0; i < total; i++)
            {
                // Track for the error path so we report the right index even
                // when an exception escapes from inside a step dispatch.
                currentStepIndex = i;

                var step = workflow.Steps[i];
                // Published before the skip check, so a skipped step still gets a started message
                // followed by a skipped result.
                bus.Publish(AutomationBusMessages.StepStarted(src, i, total, DescribeStep(step), KindOf(step)));

                // [measure] trace lets operators see when measure actually fires
                // — before pressing Acknowledge on a waitForOperator prompt is the
                // canonical "did measurement happen yet?" question.
                Console.WriteLine($"[automation-engine] {src}: step {i + 1}/{total} {KindOf(step)} dispatch");

                if (skipNext)
                {
                    skipNext = false;
                    // Emit a single step_result with status="skipped" so UIs
                    // render the skipped step explicitly (empty checkbox in
                    // the Steps panel) instead of leaving it white. Any
                    // future Skip kinds (waitFor, measure, etc.) follow the
                    // same convention.
                    Console.WriteLine($"[automation-engine] {src}: step {i + 1} skipped per prior SkipStep");
                    bus.Publish(AutomationBusMessages.StepResult(src, i, "skipped"));
                    // A skipped step is not dispatched and does not reach the pause check, so a
                    // pending pause waits until after the following step.
                    continue;
                }

                // Track whether this step returned a "fail" outcome (e.g. a
                // waitForStability that timed out). Folded into stepResult so
                // the UI renders the X marker per Q105 — evidence of behaviour
                // is what matters, not just whether the engine threw.
                var status = "pass";

                // There is no default branch: a step type not listed here is not dispatched, and
                // its result is reported as pass.
                switch (step)
                {
                    case ConfigureStep cfg:
                        await context.ConfigureAsync(cfg, ct).ConfigureAwait(false);
                        break;

                    case WaitForTimeStep wt:
                        // The delay honours the token, so cancelling during a timed wait throws a
                        // cancellation exception and ends in the aborted path.
                        await Task.Delay(wt.Ms, ct).ConfigureAwait(false);
                        break;

                    case WaitForStabilityStep ws:
                        // Only a TimedOut outcome turns into fail; every other result from the
                        // context leaves the step as pass.
                        if (await context.WaitForConditionAsync(ws, ct).ConfigureAwait(false) == WaitResult.TimedOut)
                            status = "fail";
                        break;

                    case WaitForBusEventStep wbe:
                        status = await WaitForBusEventAsync(bus, wbe, ct).ConfigureAwait(false);
                        break;

                    case WaitForOperatorStep wo:
                        var (operatorStatus, ackValue) = await WaitForOperatorAsync(bus, wo, i, src, ct).ConfigureAwait(false);
                        status = operatorStatus;
                        // An operator-entered value replaces the last measurement, so a following
                        // evaluate or record step works on what the operator typed. An
                        // acknowledgement without a value keeps the earlier measurement.
                        if (ackValue is not null) lastMeasured = ackValue;
                        break;

                    case MeasureStep ms:
                        // Overwrites any earlier value; later evaluate and record steps always see
                        // the most recent measure or operator value.
                        lastMeasured = await context.MeasureAsync(ms, ct).ConfigureAwait(false);
                        break;

                    case EvaluateStep ev:
                        // Evaluate raises on hard mismatch. A soft-fail (the
                        // predicate returned false but the step is configured
                        // to soft-fail via the context) returns false and
                        // marks the step as "fail" in stepResult; the node
                        // layer decides whether to abort.
                        if (!await context.EvaluateAsync(ev, lastMeasured, ct).ConfigureAwait(false))
                        {
                            status = "fail";
                        }
                        break;

                    case RecordStep rec:
                        await context.RecordAsync(rec, lastMeasured, ct).ConfigureAwait(false);
                        break;

                    case SkipStep sk:
                        // The decision is left to the context; a true result affects only the next
                        // step in the list, and a skip step placed last has no effect.
                        skipNext = context.ShouldSkip(sk);
                        break;

                    case RecordingStep rcs:
                        // An action other than run, pause or stop throws ArgumentException from
                        // the message helper. That exception is routed to the error path with this
                        // step's index.
                        bus.Publish(AutomationBusMessages.SystemRecording(rcs.Action));
                        break;
                }

                // Reached only when dispatch returns normally. A throwing step gets no result
                // message; it gets the error message from the catch below instead.
                bus.Publish(AutomationBusMessages.StepResult(src, i, status));

                // Pause boundary: between steps. Mutually exclusive with
                // operator-prompt waits — those resolve before we get here.
                // If a pause is requested mid-step, we finish the step,
                // publish paused, wait on the signal, then resume the next
                // iteration as if nothing happened. The bus messages use the
                // canonical Pause/Resume helpers so wire shape matches the
                // UI pause/resume button.
                if (_pauseRequested)
                {
                    // Reset before waiting, so the Wait below blocks until Resume sets the event
                    // again.
                    _resumeSignal.Reset();
                    // A Resume that ran between the flag check and the reset has already cleared
                    // the flag; reopen the event so its signal is not lost.
                    if (!_pauseRequested) _resumeSignal.Set();
                    TransitionTo(AutomationState.Paused, src);
                    // atStepIndex names the step that will run after resuming. For example, a
                    // pause requested during step 2 reports 3. A pause after the last step still
                    // blocks here before the run completes.
                    bus.Publish(AutomationBusMessages.Paused(src, atStepIndex: i + 1));
                    // The blocking Wait runs on a pool thread so the async flow is not blocked.
                    // Wait(ct) throws on cancellation, which sends a paused run to the aborted
                    // path.
                    await Task.Run(() => _resumeSignal.Wait(ct), ct).ConfigureAwait(false);
                    TransitionTo(AutomationState.Running, src);
                    bus.Publish(AutomationBusMessages.Resumed(src));
                }
            }
        }
        catch (OperationCanceledException)
        {
            TransitionTo(AutomationState.Aborted, src);
            bus.Publish(AutomationBusMessages.Aborted(src, "cancelled"));
            // Shutdown runs after the aborted message is published, and any failure inside it is
            // swallowed, so the rethrow below always carries the cancellation.
            await SafeShutdownQuietlyAsync(context).ConfigureAwait(false);
            // A bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
        catch (Exception ex)
        {
            TransitionTo(AutomationState.Error, src);
            // currentStepIndex identifies the step whose dispatch threw. The message carries only
            // the exception's message and type name.
            bus.Publish(AutomationBusMessages.Error(src, currentStepIndex, ex));
            await SafeShutdownQuietlyAsync(context).ConfigureAwait(false);
            throw;
        }

        // Reached only when every step has run without an exception. A step reported as fail does
        // not stop the loop or change this outcome.
        TransitionTo(AutomationState.Done, src);
        bus.Publish(AutomationBusMessages.Complete(src));
        await SafeShutdownQuietlyAsync(context).ConfigureAwait(false);
    }

    /// <summary>
    /// Call <see cref="IAutomationContext.SafeShutdownAsync"/> from the
    /// engine's terminal exit paths. Wraps the call in <c>try/catch</c> so a
    /// throwing safe-shutdown does not mask the original failure — that
    /// would violate AUTOMATION.md §4.5 by letting a secondary failure
    /// inherit the safe-idle requirement of the primary one. The
    /// <see cref="Console"/> write is a stop-gap until §3.2's lifecycle
    /// messaging is reconciled (notify vs. TUI display invocation).
    /// </summary>
    private static async Task SafeShutdownQuietlyAsync(IAutomationContext context)
    {
        try
        {
            // Called without a token, so shutdown still runs after the run's token has already
            // been cancelled.
            await context.SafeShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception shutdownEx)
        {
            // The shutdown failure is only logged and then dropped, so the caller sees the failure
            // that ended the run.
            Console.WriteLine(
                $"[automation-engine] SafeShutdownAsync threw " +
                $"(safety contract violation): {shutdownEx.GetType().Name}: {shutdownEx.Message}");
        }
    }

    /// <summary>
    /// Translate a step instance into its canonical kind string for the
    /// <see cref="AutomationBusMessages.StepStarted"/> message. The .NET
    /// type names (<c>ConfigureStep</c>, <c>WaitForTimeStep</c>, …) drift
    /// from the JSON kind tokens they parse from (<c>configure</c>,
    /// <c>waitFor</c>, …); the UI dispatches on the wire form, so the
    /// canonical kind has to match.
    /// </summary>
    private static string KindOf(WorkflowStep step) => step switch
    {
        ConfigureStep             => "configure",
        WaitForStabilityStep      => "waitForStability",
        WaitForOperatorStep       => "waitForOperator",
        WaitForBusEventStep       => "waitForBusEvent",
        WaitForTimeStep           => "waitForTime",
        MeasureStep               => "measure",
        EvaluateStep              => "evaluate",
        RecordStep                => "record",
        SkipStep                  => "skip",
        RecordingStep             => "recording",
        _                         => "unknown",
    };

    /// <summary>
    /// Build a human-readable description for a step, used as the
    /// <c>label</c> field on <see cref="AutomationBusMessages.StepStarted"/>.
    /// Each step type carries different fields so the description lives
    /// here rather than on the record itself.
    /// </summary>
    private static string DescribeStep(WorkflowStep step) => step switch
    {
        ConfigureStep cfg      => "Configure",
        WaitForStabilityStep ws  => "Wait for stability",
        WaitForOperatorStep wo   => $"Wait for operator: {wo.Prompt}",
        WaitForBusEventStep wbe  => $"Wait for {wbe.Type}",
        WaitForTimeStep wti      => "Wait (time)",
        MeasureStep ms           => "Measure",
        EvaluateStep ev          => "Evaluate",
        RecordStep rec           => $"Record → {rec.Field}",
        SkipStep sk              => $"Skip-if {sk.Predicate}",
        RecordingStep rcs        => $"Recording: {rcs.Action}",
        _                        => "(unknown step)",
    };

    /// <summary>
    /// Wait for a matching bus event or timeout. Subscribes a one-shot
    /// consumer to <paramref name="wbe"/>.Type for the engine's src, waits
    /// on the consumer's TaskCompletionSource, unsubscribes, and returns
    /// "pass" or "fail". Throws OperationCanceledException if ct fires
    /// before either the event matches or the timeout elapses — same
    /// pattern as the operator-prompt wait.
    /// </summary>
    /// <summary>
    /// Wait for a bus event whose Type + Src match <paramref name="wbe"/>.
    /// When the step has a <c>fields</c> object the consumer also requires
    /// every listed (key, value) pair to appear in the event's Fields
    /// dictionary (with basic numeric coercion — JSON ints vs C# longs
    /// shouldn't make the filter brittle).
    /// </summary>
    private static async Task<string> WaitForBusEventAsync(
        IAutomationBus bus,
        WaitForBusEventStep wbe,
        CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the engine's continuation off the thread that calls
        // OnEvent. Without it, the rest of the run could execute inside the bus's publish call.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var consumer = new BusEventWaiter(tcs, wbe.Fields);

        // Subscribing happens before the wait starts. An event published before this line is not
        // seen by the step.
        bus.Subscribe(wbe.Type, wbe.Src, consumer);
        try
        {
            // Cancels the arrival task when the token fires. Disposing the registration when the
            // method exits stops a later cancellation from touching this completed wait.
            using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
            var arrival = tcs.Task;
            // The timeout also honours the token, so cancellation can complete either task. The
            // checks below turn both cases into a thrown cancellation rather than a fail.
            var timeout = Task.Delay(wbe.MaxMs, ct);
            var winner = await Task.WhenAny(arrival, timeout).ConfigureAwait(false);

            // A cancelled arrival task only comes from the registration above, so the token is
            // already cancelled and this call throws.
            if (winner == arrival && arrival.IsCanceled)
            {
                ct.ThrowIfCancellationRequested();
            }
            if (winner == timeout)
            {
                // A timeout that completes normally means MaxMs elapsed with no matching event, so
                // the step reports fail. Only a cancelled delay throws.
                if (timeout.IsCanceled) ct.ThrowIfCancellationRequested();
                return "fail";
            }
            return "pass";
        }
        finally
        {
            // Runs on every exit (pass, fail or throw), so the one-shot consumer never stays
            // subscribed after the step.
            bus.Unsubscribe(consumer);
        }
    }

    /// <summary>
    /// Check that every (key, value) in <paramref name="expected"/> appears
    /// in <paramref name="actual"/>. Compares with numeric coercion so a
    /// JSON <c>1</c> matches a C# <c>(long)1</c>, strings match strings,
    /// and bools match bools. Returns false on any mismatch or missing key.
    /// </summary>
    private static bool FieldsMatch(
        IReadOnlyDictionary<string, object> actual,
        IReadOnlyDictionary<string, object> expected)
    {
        // An empty expected dictionary matches any event. Keys present in actual but not in
        // expected are ignored.
        foreach (var (key, rawValue) in expected)
        {
            if (!actual.TryGetValue(key, out var actualValue)) return false;
            if (!ValueEquals(actualValue, rawValue)) return false;
        }
        return true;
    }

    private static bool ValueEquals(object? a, object? b)
    {
        if (a is null && b is null) return true;
        // Null matches only null; one null side is always a mismatch.
        if (a is null || b is null) return false;

        // Fast path — direct equality via Object.Equals.
        if (a.Equals(b)) return true;

        // Numeric coercion. Topic payloads are loaded from JSON, where a
        // wire-level `1` deserialises as int/long/double depending on the
        // consumer's preference. Parse-level coercion catches that.
        if (TryToDouble(a, out var da) && TryToDouble(b, out var db))
        {
            // Both sides are compared as doubles. For example, an event built with int 3 and an
            // expected JsonElement number 3 both become 3.0 and match.
            return da == db;
        }
        // String coercion — for fields like `"action": "stop"` vs
        // serializer-boxed string variants.
        if (TryToString(a, out var sa) && TryToString(b, out var sb))
        {
            // A number and a string never match across these two paths. For example, int 3 against
            // the string "3" fails the numeric try and the string try, so the result is false.
            return sa == sb;
        }
        return false;
    }

    private static bool TryToDouble(object? v, out double d)
    {
        switch (v)
        {
            case int     i: d = i;          return true;
            case long    l: d = l;          return true;
            case double  x: d = x;          return true;
            case float   f: d = f;          return true;
            case short   s: d = s;          return true;
            case byte    b: d = b;          return true;
            case decimal m: d = (double)m;  return true;
            case uint    u: d = u;          return true;
            case ulong   ul: d = ul;        return true;
            // The guard on ValueKind means only JSON number elements are read as numbers; strings,
            // booleans and other JSON kinds fall through to false.
            case JsonElement { ValueKind: JsonValueKind.Number } je when je.TryGetDouble(out var jed):
                d = jed; return true;
            default: d = 0; return false;
        }
    }

    private static bool TryToString(object? v, out string s)
    {
        switch (v)
        {
            case string str:                s = str;             return true;
            case JsonElement j when j.ValueKind == JsonValueKind.String:
                // A JSON string element whose value comes back null compares as the empty string.
                s = j.GetString() ?? "";     return true;
            default: s = ""; return false;
        }
    }

    private void TransitionTo(AutomationState next, string src)
    {
        // Logs the old and new state before assigning; this is the only place State changes.
        Console.WriteLine($"[automation-engine] {src}: {State} -> {next}");
        State = next;
    }

    /// <summary>
    /// Bus consumer used by <see cref="WaitForBusEventAsync"/>. Completes the
    /// awaiting TaskCompletionSource on the first event whose Type + Src have
    /// already matched the subscription filter — plus, when the waitFor step
    /// declared a <c>fields</c> object, on every field in that expected-fields
    /// dictionary matching the event's actual fields.
    /// </summary>
    private sealed class BusEventWaiter : IAutomationConsumer
    {
        /// <summary>
        /// Shared with the waiting method, which awaits its task; this consumer only ever completes
        /// it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _tcs;
        /// <summary>
        /// Null when the step lists no fields; then any event delivered through the subscription
        /// completes the wait.
        /// </summary>
        private readonly IReadOnlyDictionary<string, object>? _fields;

        public BusEventWaiter(TaskCompletionSource<bool> tcs,
                              IReadOnlyDictionary<string, object>? fields = null)
        {
            _tcs = tcs;
            _fields = fields;
        }

        public void OnEvent(AutomationEvent evt)
        {
            // When fields were supplied, every expected (key, value) must
            // appear in evt.Fields. Compare with basic numeric coercion so
            // the JSON "stepIndex": 3 matches an event built with an int
            // (canonical message helpers use `int`).
            if (_fields is not null && !FieldsMatch(evt.Fields, _fields))
            {
                return;  // not a match — keep waiting
            }
            // TrySetResult makes later matching events harmless once the first match has completed
            // the task, or after cancellation has already won.
            _tcs.TrySetResult(true);
        }
    }

    /// <summary>
    /// Publish <c>automation.operatorPromptShown</c> and wait for a
    /// <c>automation.operatorAck</c> whose <c>stepIndex</c> field matches
    /// <paramref name="stepIndex"/>. Throws <see cref="OperationCanceledException"/>
    /// if <paramref name="ct"/> fires before the ack arrives — same
    /// translation the bus and §4.7 contract require for every other
    /// cancellation (the engine converts to <c>automation.aborted</c> +
    /// safe-shutdown + rethrow up the dispatch tree).
    /// </summary>
    private static async Task<(string status, object? ackValue)> WaitForOperatorAsync(
        IAutomationBus bus,
        WaitForOperatorStep wo,
        int stepIndex,
        string src,
        CancellationToken ct)
    {
        // The prompt is published before subscribing. The wait has no timeout, so it ends only on
        // a matching acknowledgement or on cancellation.
        bus.Publish(AutomationBusMessages.OperatorPromptShown(src, stepIndex, wo.Prompt, wo.ExpectedInputs));

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var consumer = new OperatorAckWaiter(stepIndex, tcs);

        bus.Subscribe("automation.operatorAck", src, consumer);
        try
        {
            using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
            // On cancellation the awaited task is cancelled and this line throws, which RunAsync
            // treats as an abort; a completed wait always yields pass.
            await tcs.Task.ConfigureAwait(false);
            return ("pass", consumer.AckValue);
        }
        finally
        {
            bus.Unsubscribe(consumer);
        }
    }

    /// <summary>
    /// Bus consumer used by <see cref="WaitForOperatorAsync"/>. Completes
    /// the awaiting TaskCompletionSource on the first
    /// <c>automation.operatorAck</c> whose <c>stepIndex</c> field matches
    /// the step being waited on. Captures the optional <c>value</c> field
    /// so operator-entered values flow into the <see cref="MeasureStep"/>
    /// path.
    /// </summary>
    private sealed class OperatorAckWaiter : IAutomationConsumer
    {
        private readonly int _expectedStepIndex;
        private readonly TaskCompletionSource<bool> _tcs;

        public object? AckValue { get; private set; }

        public OperatorAckWaiter(int expectedStepIndex, TaskCompletionSource<bool> tcs)
        {
            _expectedStepIndex = expectedStepIndex;
            _tcs = tcs;
        }

        public void OnEvent(AutomationEvent evt)
        {
            // Match keys by exact string. The canonical helper writes
            // stepIndex as int.
            if (!evt.Fields.TryGetValue("stepIndex", out var si)) return;
            // Only a boxed int passes this check. An acknowledgement whose stepIndex arrives as
            // long, double or JsonElement is ignored, and the wait continues.
            if (si is not int expected) return;
            if (expected != _expectedStepIndex) return;

            // The value is stored before the task completes, so the awaiting method reads the
            // captured value once the await resumes.
            if (evt.Fields.TryGetValue("value", out var v)) AckValue = v;
            _tcs.TrySetResult(true);
        }
    }
}
