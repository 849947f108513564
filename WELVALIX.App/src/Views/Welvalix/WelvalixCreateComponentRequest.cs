using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>The “Create Component” action of any board navigator: the shape
    /// (2P/3P/nxn) chosen for a selected missing component + the pin count + where
    /// it lands.</summary>
    public readonly record struct WelvalixCreateComponentRequest(
        WelvalixComponentShape Shape, int PinCount, string Name, string Notes,
        int Rows = 0, int Cols = 0);
}
