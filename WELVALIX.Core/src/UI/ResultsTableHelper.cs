/*
 * Uses dataStepCount when positive; otherwise stepCount + 1 rows (stepCount 10 gives 11).
 */
namespace WELVALIX.Core.UI;

public static class ResultsTableHelper
{
    public static int GetDisplaySteps(int dataStepCount, int stepCount)
    {
        return dataStepCount > 0 ? dataStepCount : stepCount + 1;
    }
}
