namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Named detector thresholds and their discrete selectable options.
/// </summary>
public static class WelvalixDetectorThresholds
{
    /// <summary>Correlation %-distance at/below which the probe reads as open circuit.</summary>
    public const double OpenCircuitDefaultPercent = 0.5;

    /// <summary>Correlation %-distance the live window must reach to count as stable.</summary>
    public const double StableDefaultPercent = 1.0;

    /// <summary>Correlation %-distance between the live window and the golden
    /// signature at/under which the board classifies as GOOD; strictly above → BAD.</summary>
    public const double GoldenVsLiveDefaultPercent = 1.5;

    /// <summary>Continuous stable-residency cycles before commit.</summary>
    public const int SettleDelayDefaultCycles = 5;

    /// <summary>Operator-selectable open-circuit thresholds.</summary>
    public static readonly double[] OpenCircuitOptionsPercent = { 0.25, 0.5, 1.0 };

    /// <summary>Operator-selectable stable-match thresholds.</summary>
    public static readonly double[] StableOptionsPercent = { 0.5, 1.0, 2.0 };

    /// <summary>Operator-selectable GOOD/BAD boundaries.</summary>
    public static readonly double[] GoldenVsLiveOptionsPercent =
        { 0.5, 0.75, 1.0, 1.5, 2.0, 3.0, 4.0, 5.0 };

    /// <summary>Operator-selectable settle delays in stable-residency cycles.</summary>
    public static readonly int[] SettleDelayOptionsCycles = { 2, 5, 10, 15, 20 };
}
