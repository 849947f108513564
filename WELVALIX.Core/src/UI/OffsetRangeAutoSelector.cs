/*
 * Picks the lowest offset range whose full scale, the multiplier times MaxCurrentSteps, covers the
 * magnitude, falling back to the last range. For example, 5e-7 with the current multipliers passes
 * index 0 (2e-7) and returns 1.
 */
namespace WELVALIX.Core.UI;

public static class OffsetRangeAutoSelector
{
    public static int SelectIndex(double magnitude, IReadOnlyList<double> multipliers)
    {
        double absVal = Math.Abs(magnitude);

        for (int i = 0; i < multipliers.Count - 1; i++)
        {
            double boundary = multipliers[i] * OffsetRangeHelper.MaxCurrentSteps;
            if (absVal <= boundary)
                return i;
        }

        return multipliers.Count - 1;
    }
}
