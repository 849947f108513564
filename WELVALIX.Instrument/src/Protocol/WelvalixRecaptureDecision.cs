/*
 * Counts consecutive cycles whose match distance stays inside the band; the caller stores the
 * returned count for the next call.
 */
namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Continuous-recapture stability gate. Once the scaled match %-distance has held
/// strictly inside the floor..ceiling band for enough consecutive cycles the
/// classification commits.
/// </summary>
public static class WelvalixRecaptureDecision
{
    public static (int NewBandCount, bool Commit) Step(
        double matchPercent,
        double floorPercent, double ceilingPercent, int bandCount, int cycles)
    {
        // Both band edges are exclusive, and any cycle outside the band resets the count to zero.
        if (!(matchPercent > floorPercent && matchPercent < ceilingPercent))
            return (0, false);
        int count = bandCount + 1;
        // Example: with cycles 3, counts go 1, 2, then commit and reset to 0.
        return count >= cycles ? (0, true) : (count, false);
    }
}
