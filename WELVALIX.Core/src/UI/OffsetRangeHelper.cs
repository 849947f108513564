/*
 * Defines the offset ranges for current and voltage modes and checks an offset against the
 * selected range's full scale, computed as step count times multiplier.
 */
namespace WELVALIX.Core.UI;

public static class OffsetRangeHelper
{
    public const int MaxCurrentSteps = 20;
    public const int MaxVoltageSteps = 20;

    /// <summary>Firmware offset ranges, ordered lowest to highest.</summary>
    public static readonly (string Label, double Multiplier)[] CurrentOffsetRanges =
    {
        ("0-200 nA",    1e-8),
        ("0-2 uA",      1e-7),
        ("0-20 uA",     1e-6),
        ("0-200 uA",    1e-5),
        ("0-2 mA",      0.0001),
        ("0-30 mA",     0.001),
    };

    public static readonly (string Label, double Multiplier)[] VoltageOffsetRanges =
    {
        ("0-20 mV",     0.001),
        ("0-200 mV",    0.01),
        ("0-1 V",       0.05),
        ("0-2 V",       0.1),
        ("0-5 V",       0.25),
    };

    public static double GetMaxVal(bool isCurrentMode, int rangeId)
    {
        var ranges = isCurrentMode ? CurrentOffsetRanges : VoltageOffsetRanges;
        int maxSteps = isCurrentMode ? MaxCurrentSteps : MaxVoltageSteps;
        // An unknown range id gives a full scale of 0, so ValidateOffset then accepts only an
        // offset of exactly zero.
        if (rangeId < 0 || rangeId >= ranges.Length) return 0.0;
        // For example, current range 2 gives 20 × 1e-6 = 2e-5, and voltage range 4 gives 20 × 0.25
        // = 5.
        return maxSteps * ranges[rangeId].Multiplier;
    }

    public static bool ValidateOffset(double value, bool isCurrentMode, int rangeId)
    {
        double maxVal = GetMaxVal(isCurrentMode, rangeId);
        // The check is symmetric, so a negative offset passes when its magnitude is within the
        // full scale, and the bound itself is included.
        return Math.Abs(value) <= maxVal;
    }
}
