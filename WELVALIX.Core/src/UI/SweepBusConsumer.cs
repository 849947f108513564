/*
 * Routes bus messages by type. A sweepProgress message with typed step, vc and ic fields goes to
 * the collator and then to the optional progress callback. A sweepCompleted message runs the
 * completion callback. Every other type is ignored.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.UI;

/// <summary>
/// Bus-side adapter that turns sweep messages into calls against
/// SweepTraceCollator and an external completion callback.
///
/// Natural home for sweepProgress / sweepCompleted handling — capability
/// code stays in WELVALIX.Core, not in any application's MainWindow.
/// </summary>
/// <remarks>
/// Subscribe with:
///
///     var consumer = new SweepBusConsumer(collator, () => CompleteSweep());
///     bus.Subscribe("*", consumer);
///
/// The consumer filters by message type and ignores unrelated traffic so the
/// same bus carries all instrument families without false positives.
/// </remarks>
public sealed class SweepBusConsumer : IMessageConsumer
{
    private readonly SweepTraceCollator _collator;
    private readonly Action _onCompleted;
    private readonly Action? _onProgress;

    /// <summary>Convenience ctor (no per-step progress callback).</summary>
    public SweepBusConsumer(SweepTraceCollator collator, Action onCompleted)
        : this(collator, onCompleted, null)
    {
    }

    /// <summary>
    /// Primary ctor — wires both the terminal-completion callback (called on
    /// sweepCompleted) and an optional per-step progress callback (called
    /// after each sweepProgress message has been pushed to the collator).
    /// The progress callback is the hook the subgraph timebase update uses
    /// to grow the visible window step-by-step during the sweep.
    /// </summary>
    public SweepBusConsumer(SweepTraceCollator collator, Action onCompleted, Action? onProgress)
    {
        _collator = collator;
        _onCompleted = onCompleted;
        _onProgress = onProgress;
    }

    public void OnMessage(WelvalixMessage message)
    {
        // The type strings are matched exactly and are case-sensitive, so "SweepProgress" would be
        // ignored.
        switch (message.Type)
        {
            case "sweepProgress":
                ApplyProgress(message);
                break;
            case "sweepCompleted":
                // Completion only runs the callback; it pushes nothing to the collator and reads
                // no fields.
                _onCompleted();
                break;
        }
    }

    private void ApplyProgress(WelvalixMessage message)
    {
        // The type patterns need a boxed int step and boxed double vc and ic. A step stored as
        // long, or a vc stored as int, fails the pattern, so the message is dropped with no error.
        if (!message.Fields.TryGetValue("step", out var stepObj) || stepObj is not int step) return;
        if (!message.Fields.TryGetValue("vc", out var vcObj) || vcObj is not double vc) return;
        if (!message.Fields.TryGetValue("ic", out var icObj) || icObj is not double ic) return;
        _collator.OnProgress(step, vc, ic);
        // The progress callback runs only after the collator has received the step, so it sees the
        // updated trace, and it is skipped for every dropped message.
        _onProgress?.Invoke();
    }
}
