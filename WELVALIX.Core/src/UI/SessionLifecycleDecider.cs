/*
 * Maps a recording state change to a session action. Idle to Recording opens a session, any change
 * into Idle closes it, and every other change, including pause and resume, leaves the session as
 * it is.
 */
namespace WELVALIX.Core.UI;

public static class SessionLifecycleDecider
{
    public static SessionLifecycleAction Decide(
        RecordingStateEnum previous, RecordingStateEnum current)
    {
        if (previous == current)
            return SessionLifecycleAction.NoChange;
        if (previous == RecordingStateEnum.Idle &&
            current == RecordingStateEnum.Recording)
            return SessionLifecycleAction.StartNewSession;
        if (current == RecordingStateEnum.Idle)
            return SessionLifecycleAction.CloseSession;
        return SessionLifecycleAction.NoChange;
    }
}
