/*
 * Maps connection, recording state, a stopping transient and a button kind to the icon tone,
 * label, opacity and text colour of one recording pill. Resolve chooses a row helper, and each
 * helper switches on the button kind. Kinds outside Run, Pause and Stop always get a grey blank
 * visual.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Opacity is 1.0 in every row built below, so only icon, label and text colour differ between
/// states.
/// </summary>
public sealed record RecordingPillVisual(
    IconTone Icon,
    string Label,
    double Opacity,
    ColourTone TextColour);

public static class RecordingPillVisuals
{
    public static RecordingPillVisual Resolve(bool isConnected, RecordingStateEnum state, RpsKind kind, bool isWithinStoppingTransient)
    {
        // Disconnection comes first: a disconnected instrument shows the disabled row whatever the
        // recording state or transient.
        if (!isConnected)
            return DisabledRow(kind);

        // The stopping visual needs both the transient flag and a state already back at Idle; a
        // transient flag during Recording or Paused is ignored.
        if (isWithinStoppingTransient && state == RecordingStateEnum.Idle)
            return StoppingRow(kind);

        // Any state other than Recording or Paused, Idle included, falls to the idle row.
        return state switch
        {
            RecordingStateEnum.Recording => RunningRow(kind),
            RecordingStateEnum.Paused => PausedRow(kind),
            _ => IdleRow(kind),
        };
    }

    private static RecordingPillVisual DisabledRow(RpsKind kind) => kind switch
    {
        RpsKind.Run => new RecordingPillVisual(IconTone.Grey, "Disabled", 1.0, ColourTone.Grey),
        RpsKind.Pause => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
        RpsKind.Stop => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
        _ => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
    };

    private static RecordingPillVisual IdleRow(RpsKind kind) => kind switch
    {
        RpsKind.Run => new RecordingPillVisual(IconTone.White, "Run?", 1.0, ColourTone.White),
        RpsKind.Pause => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
        RpsKind.Stop => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
        _ => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
    };

    private static RecordingPillVisual RunningRow(RpsKind kind) => kind switch
    {
        RpsKind.Run => new RecordingPillVisual(IconTone.Green, "Running", 1.0, ColourTone.White),
        RpsKind.Pause => new RecordingPillVisual(IconTone.White, "Pause", 1.0, ColourTone.White),
        RpsKind.Stop => new RecordingPillVisual(IconTone.White, "Stop", 1.0, ColourTone.White),
        _ => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
    };

    private static RecordingPillVisual PausedRow(RpsKind kind) => kind switch
    {
        RpsKind.Run => new RecordingPillVisual(IconTone.Amber, "Paused", 1.0, ColourTone.White),
        RpsKind.Pause => new RecordingPillVisual(IconTone.Amber, "Resume", 1.0, ColourTone.White),
        RpsKind.Stop => new RecordingPillVisual(IconTone.White, "Stop", 1.0, ColourTone.White),
        _ => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
    };

    /// <summary>
    /// During the stopping transient only the Stop pill shows content, red and labelled "Stopping";
    /// Run and Pause go grey and blank.
    /// </summary>
    private static RecordingPillVisual StoppingRow(RpsKind kind) => kind switch
    {
        RpsKind.Run => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
        RpsKind.Pause => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
        RpsKind.Stop => new RecordingPillVisual(IconTone.Red, "Stopping", 1.0, ColourTone.White),
        _ => new RecordingPillVisual(IconTone.Grey, "", 1.0, ColourTone.Grey),
    };
}
