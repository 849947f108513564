namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// A snapshot of the loaded-plans canvas viewport, so that an earlier view can be restored.
/// </summary>
public readonly record struct WelvalixPcbViewState(
    double Scale,
    double Tx,
    double Ty,
    int RotationDegrees);
