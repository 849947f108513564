/*
 * Answers whether a stop should trigger an automatic export, from the state before it, the state
 * after it and the user's toggle. It holds no state and touches no view or files, so the same
 * three inputs always give the same answer.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure decision policy for the auto-export trigger:
/// the settings panel persisted
/// <c>auto_export_on_stop</c> in <c>settings.json</c> but the MainWindow
/// outer Stop handler never wired the call to
/// <c>ExportLogFile(_currentDescription)</c>. This policy formalises the
/// rule so the wiring is testable without a view, a dialog, or a filesystem:
/// the caller supplies the state transition and the toggle value, the policy
/// answers yes/no.
///
/// Fires only on a genuine Stop *from a recording or paused state* — matches
/// the manual Stop button's own condition
/// (<c>_state == RecordingStateEnum.Recording || _state == RecordingStateEnum.Paused</c>) so
/// the manual button and the auto path stay byte-equivalent. The ~1 s
/// MaxMeasureTime auto-stop flows through the same
/// <c>btnLockControl_Click</c> handler with that pre-state preserved
/// (<c>MbpCapMeasurePhaseCompleteAfterStop</c> is called from the completion
/// handler, not from inside btnLockControl_Click), so it triggers as well —
/// which the dev intent considered a desirable side effect of fixing the
/// wiring gap.
/// </summary>
public static class AutoExportPolicy
{
    /// <summary>
    /// True when the auto-export to default folder should fire for this
    /// transition. Caller passes the state BEFORE and AFTER the outer Stop
    /// handler entered (from a recording or paused phase, driver stopped)
    /// so the state cannot have been mutated by any inner workflow callback.
    /// </summary>
    public static bool ShouldFireOnStop(
        RecordingStateEnum prev,
        RecordingStateEnum next,
        bool autoExportEnabled)
    {
        // The toggle is checked first: when it is off, no transition ever fires.
        if (!autoExportEnabled) return false;
        // Only a move into Idle (stopped) counts; Recording to Paused, for example, returns false.
        if (next != RecordingStateEnum.Idle) return false;
        // Recording→Idle and Paused→Idle fire; Idle→Idle, such as a second Stop press,
        // does not, because the earlier state was neither Recording nor Paused.
        return prev == RecordingStateEnum.Recording || prev == RecordingStateEnum.Paused;
    }
}
