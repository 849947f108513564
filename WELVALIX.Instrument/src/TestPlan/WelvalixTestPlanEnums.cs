/*
 * Holds the component shapes, label and badge options, plan comparison results, pin kinds and
 * statuses, and sequencing choices for the test-plan layout.
 */
namespace WELVALIX.Instrument.TestPlan;

public enum WelvalixComponentShape
{
    SinglePin = 0,
    TwoPin = 1,
    ThreePin = 2,
    FourPin = 3,
    FivePin = 4,
    DIP = 5,
    QFP = 6,
    IcRect = 7,
    Connector = 8,
    ConnectorFree = 9,
    Common = 10,
}

public enum WelvalixPinBadge
{
    None = 0,
    Orphaned = 1,
    Amended = 2,
}

public enum WelvalixPlanMatch
{
    Same = 0,
    Different = 1,
    Unverifiable = 2,
}

public enum WelvalixPlanPinKind
{
    TestPoint = 0,
    Common = 1,
}

/// <summary>
/// SkipShort (5) has no counterpart in TestPointStatus, which also numbers NoTest and NoSignature
/// the other way round.
/// </summary>
public enum WelvalixPlanPinStatus
{
    Untested = 0,
    Good = 1,
    Bad = 2,
    NoTest = 3,
    NoSignature = 4,
    SkipShort = 5,
}

public enum WelvalixSequencePrimaryDirection
{
    LeftToRight = 0,
    RightToLeft = 1,
    TopToBottom = 2,
    BottomToTop = 3,
}

/// <summary>
/// Component is the only priority defined, so every sequence uses it.
/// </summary>
public enum WelvalixSequencePriority
{
    Component = 0,
}
