/*
 * Lists the comet spin directions and the component classes.
 */
namespace WELVALIX.Instrument.Reference;

public enum WelvalixCometSpin
{
    None = 0,
    Clockwise = 1,
    CounterClockwise = 2,
}

public enum WelvalixComponentKind
{
    Resistive = 0,
    Capacitive = 1,
    Inductive = 2,
    Open = 3,
    Short = 4,
}
