/*
 * Produces the operator's percent-match line. Compute checks its inputs, scales the golden and
 * live channels to percent of the scale maxima, measures their distance with WelvalixSignatureMatch,
 * then passes that to Format. Format can also be called on a distance computed elsewhere.
 */
using System;
using System.Globalization;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// The operator readout: "XX.XXX% MATCH" and GOOD/BAD against the golden via the
/// shared %-distance metric. %MATCH = 100 - md clamped to [0,100]; NO MATCH at or
/// below 80%. Voltage and current channels are each scaled to 0..100 by their
/// scale maximum before matching.
/// </summary>
public readonly record struct WelvalixMatchReadout(
    bool Valid,
    double MatchValue,
    bool IsGood,
    string Text);

public static class WelvalixMatchReadoutCalc
{
    public const int Decimals = 3;
    public const double NoMatchAtOrBelowPercent = 80.0;
    private const int PctWidth = 7;             // pattern "%7.3f% MATCH"

    /// <summary>Compute the readout from golden and live channel arrays. Voltages are
    /// normalized against <paramref name="scaleMaxV"/>, currents against
    /// <paramref name="scaleMaxI"/>, for golden and live alike.</summary>
    public static WelvalixMatchReadout Compute(
        double[] goldenV, double[] goldenI,
        double[] liveV, double[] liveI,
        double scaleMaxV, double scaleMaxI,
        double limitPercent)
    {
        // Any null array, empty input, length mismatch or non-positive scale returns default:
        // Valid false, MatchValue 0, IsGood false and Text null.
        if (goldenV is null || goldenI is null || liveV is null || liveI is null)
            return default;
        int n = goldenV.Length;
        if (n == 0 || goldenI.Length != n || liveV.Length != n || liveI.Length != n)
            return default;
        if (scaleMaxV <= 0 || scaleMaxI <= 0)
            return default;

        var g = Scale(goldenV, goldenI, scaleMaxV, scaleMaxI);
        var d = Scale(liveV, liveI, scaleMaxV, scaleMaxI);
        double md = WelvalixSignatureMatch.BinarySearchMatchValue(g, d);
        var (good, text) = Format(md, limitPercent);
        return new WelvalixMatchReadout(true, md, good, text);
    }

    /// <summary>Format a raw match value (%) into (isGood, "XX.XXX% MATCH"/"NO MATCH").</summary>
    public static (bool IsGood, string Text) Format(double matchValue, double limitPercent)
    {
        // The GOOD verdict comes from the raw distance and is independent of the NO MATCH text.
        bool good = matchValue <= limitPercent;
        double pct = Math.Clamp(100.0 - matchValue, 0.0, 100.0);
        // Comparing the rounded value keeps the test in line with what is shown: a distance of
        // 19.9996 gives 80.0004, which shows as 80.000 and is NO MATCH.
        bool noMatch = Math.Round(pct, Decimals) <= NoMatchAtOrBelowPercent;
        // Example: distance 1.234 gives 98.766, padded to " 98.766% MATCH"; a negative distance
        // clamps to "100.000% MATCH".
        string text = noMatch
            ? "NO MATCH"
            : pct.ToString("F" + Decimals, CultureInfo.InvariantCulture)
                 .PadLeft(PctWidth) + "% MATCH";
        return (good, text);
    }

    private static SignatureCapture Scale(double[] v, double[] i, double maxV, double maxI)
    {
        // Example: maxV 10 gives a factor of 10, so 5 V becomes 50. Golden and live use the same
        // factors, so the distance is compared in percent of the scale maximum.
        double sv = 100.0 / maxV;
        double si = 100.0 / maxI;
        var ov = new double[v.Length];
        var oi = new double[i.Length];
        for (int k = 0; k < v.Length; k++) ov[k] = v[k] * sv;
        for (int k = 0; k < i.Length; k++) oi[k] = i[k] * si;
        return new SignatureCapture { Voltages = ov, Currents = oi };
    }
}
