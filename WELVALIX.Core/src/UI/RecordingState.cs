/*
 * Holds the Idle, Recording or Paused state of a recording and derives button labels and enabled
 * flags from it. OnRun, OnPause and OnStop move between states and raise exactly one matching
 * event after State changes, so handlers already see the new state. Calls that change nothing
 * raise no event.
 */
namespace WELVALIX.Core.UI;

public sealed class RecordingState
{
    public RecordingStateEnum State { get; private set; } = RecordingStateEnum.Idle;

    public bool IsRecording => State == RecordingStateEnum.Recording;

    public event Action? Started;
    public event Action? Paused;
    public event Action? Resumed;
    public event Action? Stopped;

    public string StopButtonLabel => "Stop";

    public bool StopEnabled => State != RecordingStateEnum.Idle;
    /// <summary>
    /// Run is enabled while Paused because OnRun resumes from Paused.
    /// </summary>
    public bool RunEnabled => State != RecordingStateEnum.Recording;
    /// <summary>
    /// Pause stays enabled while Paused because a second OnPause resumes recording.
    /// </summary>
    public bool PauseEnabled => State != RecordingStateEnum.Idle;

    public string RunButtonLabel => State switch
    {
        RecordingStateEnum.Idle => "Run",
        RecordingStateEnum.Recording => "Running",
        RecordingStateEnum.Paused => "Resume",
        _ => "Run",
    };

    /// <summary>
    /// From Idle this raises Started; from Paused it raises Resumed. A call while already Recording
    /// does nothing.
    /// </summary>
    public void OnRun()
    {
        switch (State)
        {
            case RecordingStateEnum.Idle:
                State = RecordingStateEnum.Recording;
                Started?.Invoke();
                break;
            case RecordingStateEnum.Paused:
                State = RecordingStateEnum.Recording;
                Resumed?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Pause works as a toggle: Recording goes to Paused, Paused goes back to Recording with
    /// Resumed raised, and Idle is left unchanged.
    /// </summary>
    public void OnPause()
    {
        switch (State)
        {
            case RecordingStateEnum.Recording:
                State = RecordingStateEnum.Paused;
                Paused?.Invoke();
                break;
            case RecordingStateEnum.Paused:
                State = RecordingStateEnum.Recording;
                Resumed?.Invoke();
                break;
        }
    }

    /// <summary>
    /// Stop works from either Recording or Paused; calling it while Idle raises no Stopped event.
    /// </summary>
    public void OnStop()
    {
        if (State != RecordingStateEnum.Idle)
        {
            State = RecordingStateEnum.Idle;
            Stopped?.Invoke();
        }
    }
}
