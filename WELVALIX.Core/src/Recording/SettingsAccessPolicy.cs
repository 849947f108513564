namespace WELVALIX.Core.Recording;

/// <summary>
/// Centralises the recording-state predicate that drives greying and
/// navigation-blocking of settings while a run is in flight.
/// The predicate is stateless so it can be queried at any time.
/// </summary>
public static class SettingsAccessPolicy
{
    /// <summary>
    /// True while a recording or a paused recording is in flight.
    /// </summary>
    public static bool IsBlockedWhileRecording(SystemRecordingState state) =>
        state == SystemRecordingState.Recording || state == SystemRecordingState.Paused;
}
