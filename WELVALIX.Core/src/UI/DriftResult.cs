namespace WELVALIX.Core.UI;

/// <summary>
/// The outcome of one Drift window evaluation. Plain data, decoupled from
/// UI controls. When <see cref="Valid"/> is false, <see cref="SignedPpm"/>
/// must be ignored (<see cref="SecondsElapsed"/>/<see cref="SecondsRequired"/>
/// still carry the warmup-progress values).
/// </summary>
public readonly record struct DriftResult(
    bool Valid,
    double SignedPpm,
    double SecondsElapsed,
    double SecondsRequired);
