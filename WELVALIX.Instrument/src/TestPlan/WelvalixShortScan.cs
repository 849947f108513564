/*
 * Sets each pin's SkipShort flag from WelvalixShortClassifier's verdict on its golden V/I trace, or
 * clears every flag, and reports how many pins were touched.
 */
using WELVALIX.Instrument.Reference;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>Scan result of <see cref="WelvalixShortScan.MarkShorts"/>.</summary>
public readonly record struct WelvalixShortScanResult(int GoldenScanned, int MarkedShort);

/// <summary>
/// Bulk-marks golden-trace pins as shorted (SkipShort) using the short classifier
/// (<see cref="WelvalixShortClassifier"/>). Every pin's mark is reset first; pins without a
/// golden signature end up unmarked.
/// </summary>
public static class WelvalixShortScan
{
    /// <summary>Classifies every pin's golden trace and sets SkipShort accordingly.</summary>
    public static WelvalixShortScanResult MarkShorts(WelvalixPlanFile plan, double thresholdOhms)
    {
        // A null plan gives the all-zero result, (0, 0).
        if (plan is null) return default;

        int scanned = 0, marked = 0;
        foreach (WelvalixPlanPin pin in plan.Pins)
        {
            // Reset happens before the null check, so a pin that has lost its golden signature
            // since an earlier scan does not keep a stale mark.
            pin.SkipShort = false;
            var gs = pin.GoldenSignature;
            if (gs is null) continue;
            scanned++;
            // Only the first tuple item, the short verdict, is used; thresholdOhms is passed
            // through unchanged.
            bool isShort = WelvalixShortClassifier.Classify(gs.V, gs.I, thresholdOhms).Item1;
            if (isShort)
            {
                pin.SkipShort = true;
                marked++;
            }
        }
        return new WelvalixShortScanResult(scanned, marked);
    }

    /// <summary>Clears SkipShort on every pin; returns pins cleared.</summary>
    public static int ClearShorts(WelvalixPlanFile plan)
    {
        if (plan is null) return 0;
        int cleared = 0;
        foreach (WelvalixPlanPin pin in plan.Pins)
            if (pin.SkipShort) { pin.SkipShort = false; cleared++; }
        return cleared;
    }
}
