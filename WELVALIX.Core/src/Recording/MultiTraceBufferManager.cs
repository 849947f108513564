/*
 * Holds the single recording state and changes it only through HandleVerb. HandleVerb maps a verb
 * and the current state to the next state and raises StateChanged only when the state actually
 * changes.
 */
using System;

namespace WELVALIX.Core.Recording;

/// <summary>
/// Recording state machine: Idle ⇄ Recording ⇄ Paused.
/// </summary>
public sealed class MultiTraceBufferManager {
    public SystemRecordingState State { get; private set; } = SystemRecordingState.Idle;

    public event Action<SystemRecordingState>? StateChanged;

    public void HandleVerb(string verb) {
        var next = verb switch {
            "recording.run"   => RunFrom(State),
            "recording.pause" => PauseFrom(State),
            "recording.stop"  => StopFrom(State),
            _                 => State,
        };
        // Repeated and invalid verbs, such as stop while Idle, return here without raising the
        // event.
        if (next == State) return;
        // State is set before the event, so handlers that read State see the new value.
        State = next;
        StateChanged?.Invoke(next);
    }

    private static SystemRecordingState RunFrom(SystemRecordingState s) => s switch {
        SystemRecordingState.Idle    => SystemRecordingState.Recording,
        SystemRecordingState.Paused  => SystemRecordingState.Recording,
        _                            => s,
    };

    /// <summary>
    /// Pause toggles between Recording and Paused, and does nothing from Idle.
    /// </summary>
    private static SystemRecordingState PauseFrom(SystemRecordingState s) => s switch {
        SystemRecordingState.Recording => SystemRecordingState.Paused,
        SystemRecordingState.Paused    => SystemRecordingState.Recording,
        _                              => s,
    };

    private static SystemRecordingState StopFrom(SystemRecordingState s) => s switch {
        SystemRecordingState.Recording => SystemRecordingState.Idle,
        SystemRecordingState.Paused    => SystemRecordingState.Idle,
        _                              => s,
    };
}
