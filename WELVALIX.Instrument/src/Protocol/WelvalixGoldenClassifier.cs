/*
 * Grades a live capture against the golden one with the shared %-distance; both captures must
 * already be scaled by the caller.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// GOOD if the %-distance from the live window to the golden signature is
/// &lt;= a user-selectable threshold, else BAD.
/// </summary>
public static class WelvalixGoldenClassifier
{
    /// <param name="scaledGolden">Device golden signature, scaled %-space.</param>
    /// <param name="scaledDut">Live window prepared for compare (scaled %-space).</param>
    /// <param name="thresholdPercent">GOOD/BAD boundary: &lt;= is GOOD.</param>
    public static WelvalixClassification Classify(
        SignatureCapture scaledGolden,
        SignatureCapture scaledDut,
        double thresholdPercent)
    {
        // Argument order is golden first, then the device under test.
        double match = WelvalixSignatureMatch.BinarySearchMatchValue(scaledGolden, scaledDut);
        return new WelvalixClassification(match, match <= thresholdPercent);
    }
}

/// <summary>
/// Keeps the raw %-distance alongside the verdict, so the caller can show the number as well as
/// GOOD/BAD.
/// </summary>
public readonly record struct WelvalixClassification(double MatchValue, bool IsGood);
