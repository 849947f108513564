/*
 * Maps a change of recording state to one action on the elapsed-time clock, so a run's clock is
 * cleared only when recording starts from Idle. Pause and resume stop and start the clock without
 * clearing it, and reaching Idle stops it while keeping the shown value. Only the previous and
 * current states are looked at, and the caller carries out the returned action.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// The action the elapsed-time clock must take in response to a
/// <see cref="RecordingStateEnum"/> transition.
/// </summary>
public enum ElapsedClockAction
{
    /// <summary>Leave the clock's current running/stopped state untouched.</summary>
    NoChange,
    /// <summary>Reset the clock to zero and start it — a fresh Idle -> Recording run began.</summary>
    Restart,
    /// <summary>Start the clock WITHOUT resetting — a Paused -> Recording resume of the same run.</summary>
    Start,
    /// <summary>Stop the clock, holding its last value. Used on Recording -> Paused and on any transition to Idle.</summary>
    Stop,
}

/// <summary>
/// Extracted, pure decider for the elapsed-time clock's reset-vs-resume
/// semantics.
/// </summary>
/// <remarks>
/// Kept UI-free so a headless test can pin every (previous, current) state
/// pair by asserting on this decider's return value directly:
///     idle->recording    → reset AND start
///     any->idle          → stop
///     recording->paused  → stop, NOT reset
///     paused->recording  → start, NOT reset
///     anything else      → no change
/// </remarks>
public static class ElapsedClockDecider
{
    /// <summary>
    /// Decide the clock action for a RecordingState transition.
    /// </summary>
    /// <param name="previous">The state in effect before the transition.</param>
    /// <param name="current">The state now in effect.</param>
    public static ElapsedClockAction Decide(RecordingStateEnum previous, RecordingStateEnum current)
    {
        // This check runs before any transition rule, so repeated notifications of the same state
        // never restart or stop the clock.
        if (previous == current) return ElapsedClockAction.NoChange;

        // idle -> recording: a fresh run began -> reset the display + start.
        if (previous == RecordingStateEnum.Idle && current == RecordingStateEnum.Recording)
            return ElapsedClockAction.Restart;

        // any non-idle -> idle: recording is over -> stop, leaving the
        // displayed value where it last was.
        if (current == RecordingStateEnum.Idle) return ElapsedClockAction.Stop;

        // recording -> paused: Pause pressed mid-run -> stop the clock
        // but DO NOT reset.
        if (previous == RecordingStateEnum.Recording && current == RecordingStateEnum.Paused)
            return ElapsedClockAction.Stop;

        // paused -> recording: resume, NOT reset — the SAME run continues
        // from where its clock froze.
        if (previous == RecordingStateEnum.Paused && current == RecordingStateEnum.Recording)
            return ElapsedClockAction.Start;

        // Because the Idle rule comes earlier, both Recording and Paused going to Idle return Stop
        // before reaching here. Any other pair, such as Idle to Paused, leaves the clock as it is.
        return ElapsedClockAction.NoChange;
    }
}
