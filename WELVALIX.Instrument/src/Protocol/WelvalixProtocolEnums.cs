/*
 * Holds the states and actions that the auto-capture and probing steps move through. Each phase
 * names the condition being waited for, and each action names the next step to take.
 */
namespace WELVALIX.Instrument.Protocol;

public enum WelvalixActivity
{
    OpenCircuit = 0,
    Stable = 1,
    Varying = 2,
}

public enum WelvalixAutoAction
{
    None = 0,
    CaptureGolden = 1,
    CaptureDut = 2,
    Classify = 3,
}

public enum WelvalixAutoMode
{
    Off = 0,
    Capture = 1,
    Test = 2,
    ManualTest = 3,
    ManualCapture = 4,
}

public enum WelvalixAutoPhase
{
    WaitGolden = 0,
    ReleaseAfterGolden = 1,
    WaitDut = 2,
    ReleaseAfterDut = 3,
}

public enum WelvalixProbeAction
{
    None = 0,
    Hunt = 1,
    Act = 2,
    Done = 3,
}

public enum WelvalixProbePhase
{
    WaitOpen = 0,
    WaitHunt = 1,
    WaitStable = 2,
    WaitHold = 3,
    WaitRelease = 4,
    WaitRecapture = 5,
    WaitRecaptureArmed = 6,
}
