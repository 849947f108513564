/*
 * Turns recording-state transitions into start and stop calls for one session file. A file starts
 * only on the move from Idle to Recording, and stops on the return to Idle from Recording or
 * Paused.
 */
namespace WELVALIX.Core.Recording;

/// <summary>
/// Subscribes to a MultiTraceBufferManager. On Idle → Recording, calls start(filename)
/// using the injected builder; on Recording → Idle, defers the stop callback via
/// the supplied defer (e.g. a UI dispatcher) so the worker thread
/// that produced the state change can finish without a UI deadlock on stream close.
///
/// No platform deps in this file — filename derivation and stream lifecycle are injected.
/// </summary>
public sealed class BufferSessionFileLifecycle {
    private readonly System.Func<string> _filenameBuilder;
    private readonly System.Action<string> _start;
    private readonly System.Action _stop;
    private readonly System.Action<System.Action> _deferStop;
    private SystemRecordingState _prev;

    public BufferSessionFileLifecycle(
        MultiTraceBufferManager mgr,
        System.Func<string> filenameBuilder,
        System.Action<string> start,
        System.Action stop,
        System.Action<System.Action>? deferStop = null) {
        _filenameBuilder = filenameBuilder;
        _start = start;
        _stop = stop;
        // Without a defer action, stop runs immediately on the thread that raised StateChanged.
        _deferStop = deferStop ?? (a => a());
        mgr.StateChanged += OnStateChanged;
    }

    private void OnStateChanged(SystemRecordingState next) {
        // Paused to Recording runs neither callback, so pausing and resuming keep the current
        // file.
        if (next == SystemRecordingState.Recording && _prev == SystemRecordingState.Idle) {
            _start(_filenameBuilder());
        }
        else if (next == SystemRecordingState.Idle && _prev != SystemRecordingState.Idle) {
            _deferStop(_stop);
        }
        // _prev starts at the enum's default value and is updated only here, so it tracks the last
        // state seen since construction.
        _prev = next;
    }
}
