/*
 * Works out one step of a repeating colour blink over a list of domains. The caller keeps the step
 * counter, passes it back on each tick, and gets the next counter and the domain index to colour,
 * or null to restore the baseline.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;

/// <summary>
/// Pure step logic for the ADD-pin domain color blink ([WELVALIX.INTERACTION-PALETTE.001]).
/// While the ADD-pin tool is armed, the selected component's domain cycles:
/// effective domain, then each further domain in order, repeat — one domain per
/// step, capped at <see cref="MaxDomains"/> steps per cycle.
/// </summary>
public static class WelvalixDomainBlinkCycle
{
    /// <summary>Steps per blink cycle (SRS: a rainbow plate matrix caps the cycle
    /// at 5 domains per cycle — uncapped cycling over many domains reads as noise).</summary>
    public const int MaxDomains = 5;

    /// <summary>
    /// The domain to show after a step. <paramref name="startIndex"/> is the
    /// effective domain's index; <paramref name="currentStep"/> is the canvas
    /// blink counter (0 = just started, no step yet). Returns the next counter
    /// (0 once the cycle reaches its end) and the index into the domain list the
    /// canvas should show this step — or no domain when the cycle has ended
    /// (the caller restores the uncolored baseline then). An empty plan
    /// (<paramref name="totalDomains"/> == 0) always restores the baseline.
    /// Worked example (effective domain = index 1, 3 domains): steps show
    /// indices 1, 2, 0, then the counter wraps to 0 and the baseline returns.
    /// </summary>
    public static (int Step, int? DomainIndex) Advance(int startIndex, int currentStep, int totalDomains)
    {
        if (totalDomains <= 0)
        {
            return (0, null);
        }
        // The cycle length is the smaller of 5 and the domain count. Example: with 8 domains and
        // start index 4, the steps show 4, 5, 6, 7, 0, and the sixth call returns (0, null).
        var limit = Math.Min(MaxDomains, totalDomains);
        var next = currentStep + 1;
        if (next > limit)
        {
            return (0, null);
        }
        // The second modulo keeps the index in range when startIndex is negative. Example: start
        // −1 with 3 domains gives −1 % 3 = −1, then (−1 + 3) % 3 = 2.
        var index = (((startIndex + (next - 1)) % totalDomains) + totalDomains) % totalDomains;
        return (next, index);
    }
}
