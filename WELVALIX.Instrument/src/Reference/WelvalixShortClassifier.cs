/*
 * Decides whether a measured I-V trace reads as a short by handing it to WelvalixComponentEstimator and
 * applying two tests to the fit: reactance no larger than resistance, and resistance strictly
 * under the caller's threshold.
 */
using System;

namespace WELVALIX.Instrument.Reference;

/// <summary>
/// Shared short-circuit detection from a measurement's I-V curve, so every caller agrees
/// exactly on what reads as a short.
///
/// A dead open (no fit at all) is explicitly excluded. A Short is declared only when the fit
/// is resistive (its reactance does not exceed its resistance) AND the fitted resistance is
/// below the caller's threshold.
/// </summary>
public static class WelvalixShortClassifier
{
    /// <summary>
    /// True when the captured trace is a real-but-low branch: a resistive fit with a low
    /// fitted resistance. Returns the fitted resistance (ohms) for both the verdict and a
    /// caller that wants the number, plus whether the fit was resistive.
    /// A trace with fewer than three points or an open fit is reported as not-a-short.
    /// </summary>
    public static (bool IsShort, double FittedOhms, bool Conductive) Classify(double[] v, double[] i, double thresholdOhms)
    {
        // Only the shorter of the two lengths is checked, so fewer than three points in either
        // array rejects the trace; both arrays are passed on to the estimator at their own
        // lengths.
        if (v == null || i == null || Math.Min(v.Length, i.Length) < 3)
        {
            return (false, double.NaN, false);
        }
        WelvalixComponentEstimate est = WelvalixComponentEstimator.Estimate(v, i, 0.0);
        double ohms = est.ResistanceOhms;
        // An open contact has no fit; never declare a Short there.
        if (est.Dominant == WelvalixComponentKind.Open || !double.IsFinite(ohms))
        {
            return (false, double.PositiveInfinity, false);
        }
        // A short must be resistive: reactance no larger than resistance.
        bool resistive = est.ReactanceOhms <= est.ResistanceOhms;
        // Example: resistance 0.5, reactance 0.1 and threshold 2 give (true, 0.5, true), and
        // resistance 3 with the same reactance gives (false, 3, true). A NaN reactance fails the
        // comparison and reads as not resistive.
        return (resistive && ohms < thresholdOhms, ohms, resistive);
    }
}
