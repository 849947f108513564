namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// A single instrument command to reconfigure the current pin.
/// </summary>
public readonly record struct WelvalixPinConfigRequest(string Action, double Value);
