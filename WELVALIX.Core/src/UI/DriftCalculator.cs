/*
 * Measures drift as the change in mean between two back-to-back time windows of samples, scaled to
 * parts per million of full scale. It gives no valid answer until twice the window length has
 * passed since the last reset. It reports elapsed and required seconds either way, so callers can
 * show warmup progress.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure drift computation, unit-testable without a UI host.
/// </summary>
public static class DriftCalculator
{
    /// <summary>
    /// Compares the mean of the last WindowSec seconds against the mean of
    /// the preceding WindowSec seconds, as full-scale-normalized ppm.
    /// history entries are <c>(UtcTimestamp, value)</c>.
    /// Requires at least 2 x WindowSec elapsed since lastReset, otherwise
    /// (or when fullScale is 0) returns Valid=false.
    /// </summary>
    public static DriftResult Compute(
        IReadOnlyList<(DateTime TsUtc, double Value)> history,
        DateTime now,
        DateTime lastReset,
        double windowSec,
        double fullScale)
    {
        double secondsElapsed = (now - lastReset).TotalSeconds;
        double secondsRequired = 2.0 * windowSec;

        // A fullScale of 0 would divide by zero further down. For example, with windowSec 60 the
        // result stays invalid until 120 s have passed since the reset.
        if (fullScale == 0 || secondsElapsed < secondsRequired)
            return new DriftResult(false, 0, secondsElapsed, secondsRequired);

        double cur = -windowSec;           // current window: from -windowSec to now
        double prev = -2.0 * windowSec;    // previous window: from -2*windowSec to -windowSec
        double sumCur = 0, sumPrev = 0;
        int nCur = 0, nPrev = 0;

        for (int i = 0; i < history.Count; i++)
        {
            var h = history[i];
            // ts is the sample's age as a negative offset from now; samples stamped after now (ts
            // > 0) are skipped.
            double ts = -(now - h.TsUtc).TotalSeconds;
            if (ts <= 0)
            {
                // Each window excludes its older edge. With windowSec 60, an age of 30 s counts as
                // current, exactly 60 s falls into previous, and 120 s or older is dropped.
                if (ts > cur) { sumCur += h.Value; nCur++; }
                else if (ts > prev) { sumPrev += h.Value; nPrev++; }
            }
        }

        // If either window is empty there is nothing to compare, even after warmup.
        if (nCur == 0 || nPrev == 0)
            return new DriftResult(false, 0, secondsElapsed, secondsRequired);

        double meanCur = sumCur / nCur;
        double meanPrev = sumPrev / nPrev;

        // Example: means of 1.0005 and 1.0000 with fullScale 10 give (0.0005 / 10) × 1e6 = 50 ppm;
        // the sign gives the direction.
        double ppm = ((meanCur - meanPrev) / fullScale) * 1e6;
        return new DriftResult(true, ppm, secondsElapsed, secondsRequired);
    }
}
