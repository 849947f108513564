/*
 * Turns a plan's pin statuses into the progress panel's counts and percentages in one pass. When
 * there is nothing to count it returns the shared Empty record.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// "Test progress" panel state: total/tested/good/bad counts and percentages. Tested
/// counts pins that are Good or Bad. Computed against the non-common pins only, leaving
/// out disabled pins.
/// </summary>
public sealed record WelvalixTestProgress(
    int Total,
    int Tested,
    int Good,
    int Bad,
    int Remaining,
    double PercentGood,
    double PercentBad,
    double PercentRemaining)
{
    /// <summary>Empty state prior to plan load (Total=0, Tested=0).</summary>
    public static readonly WelvalixTestProgress Empty = new(0, 0, 0, 0, 0, 0d, 0d, 0d);

    /// <summary>Counts from a parsed plan; null/empty plan → <see cref="Empty"/>.</summary>
    public static WelvalixTestProgress From(WelvalixPlanFile? plan)
    {
        var pins = plan?.Pins;
        // A plan whose pins are all common or disabled gets past this check. It yields a new
        // record with the same zero values as Empty, because each percentage is guarded by total >
        // 0.
        if (pins is null || pins.Count == 0) return Empty;

        int total = 0;
        int good = 0;
        int bad = 0;
        foreach (var p in plan!.Pins)
        {
            // grid pins only (commons are excluded from progress).
            if (p.Kind == WelvalixPlanPinKind.Common) continue;
            // a disabled pin (NoTest flag or status) counts toward neither Total nor Remaining.
            if (p.NoTest || p.Status == WelvalixPlanPinStatus.NoTest) continue;
            total++;
            // Statuses other than Good and Bad, such as Untested, are counted only in Remaining.
            if (p.Status == WelvalixPlanPinStatus.Good) good++;
            else if (p.Status == WelvalixPlanPinStatus.Bad) bad++;
        }
        int tested = good + bad;
        int remaining = total - tested;

        // Example: 10 counted pins, 6 good and 1 bad give tested 7 and remaining 3, with
        // percentages 60, 10 and 30; the three sum to 100 up to rounding.
        double pGood = total > 0 ? 100.0 * good / total : 0.0;
        double pBad = total > 0 ? 100.0 * bad / total : 0.0;
        double pRem = total > 0 ? 100.0 * remaining / total : 0.0;
        return new WelvalixTestProgress(total, tested, good, bad, remaining, pGood, pBad, pRem);
    }
}
