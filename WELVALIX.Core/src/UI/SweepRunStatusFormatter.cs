/*
 * Builds the sweep progress text from a current step and a total, clamping the step so the text
 * never falls outside 0 to total.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure string formatter for the sweep progress ticker.
///
/// During a run the operator needs to tell at a glance how far through a
/// multi-step sweep they are.
///
/// This formatter produces a dedicated segment in the form "Step N/M" while
/// running and "Idle" when there is no run in flight. Bare number only, no
/// embedded explanatory prose.
/// </summary>
public static class SweepRunStatusFormatter
{
    /// <summary>
    /// Format the sweep progress string.
    ///
    /// Rules:
    ///   - totalSteps &gt; 0 → "Step {current}/{total}", clamping current to
    ///     [0, total] so a mid-run racy read can't emit "Step 70/66".
    ///   - totalSteps &lt;= 0 (no run dispatched, or run already completed
    ///     and reset) → "Idle".
    /// </summary>
    public static string Format(int currentStep, int totalSteps)
    {
        // A total of zero or less means no run, whatever currentStep holds: Format(3, 0) returns
        // "Idle".
        if (totalSteps <= 0)
        {
            return "Idle";
        }

        // Worked examples: Format(-1, 10) gives "Step 0/10", and Format(70, 66) gives "Step
        // 66/66".
        var clamped = currentStep;
        if (clamped < 0)
        {
            clamped = 0;
        }

        if (clamped > totalSteps)
        {
            clamped = totalSteps;
        }

        return $"Step {clamped}/{totalSteps}";
    }
}
