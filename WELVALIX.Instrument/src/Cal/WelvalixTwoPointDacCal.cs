/*
 * Turns two operator-confirmed readings into a straight line from volts to DAC codes and checks
 * the inputs. IsFittable and IsPlausibleReading screen the readings first. Scale and Offset give
 * the line, and CodeForVoltage combines them into a rounded code. That code is not clamped, so
 * callers bound it with IsValidDacCode or ClampDacCode. With a zero nominal level,
 * IsPlausibleReading accepts only a reading of exactly zero.
 */
namespace WELVALIX.Instrument.Cal;

/// <summary>
/// Voltage calibration. Two-point DAC fit. When the operator confirms the true
/// value at the positive and negative cal levels, compute <c>scale</c> (DAC codes
/// per volt) and <c>offset</c> (DAC code at 0 V).
/// </summary>
public static class WelvalixTwoPointDacCal
{
    /// <summary>
    /// Two cal levels must be at least this far apart for the fit to be meaningful.
    /// </summary>
    public const double MinFitSeparationVolts = 0.1;

    /// <summary>A reading further than this multiple of the nominal cal level is not plausible.</summary>
    public const double MaxReadingScaleFactor = 1.5;

    /// <summary>The AC150 DAC output registers are signed 16-bit (-32768..32767).</summary>
    public const int DacCodeMin = -32768;
    public const int DacCodeMax = 32767;

    /// <summary>True if two readings are far enough apart to support a two-point fit.</summary>
    public static bool IsFittable(double measPos, double measNeg)
        => Math.Abs(measPos - measNeg) >= MinFitSeparationVolts;

    /// <summary>
    /// True if the reading is finite and its magnitude is not far off the nominal
    /// cal level.
    /// </summary>
    public static bool IsPlausibleReading(double volts, double nominalVolts)
        => double.IsFinite(volts)
            && Math.Abs(volts) <= MaxReadingScaleFactor * Math.Abs(nominalVolts);

    /// <summary>True if a code is representable as the signed 16-bit word the AC150 wants.</summary>
    public static bool IsValidDacCode(int code) =>
        code >= DacCodeMin && code <= DacCodeMax;

    /// <summary>Clamp a code to the signed 16-bit range the AC150 can represent.</summary>
    public static int ClampDacCode(int code) => Math.Clamp(code, DacCodeMin, DacCodeMax);

    /// <summary>
    /// Two-point linear fit: find slope and intercept mapping measured-volts → DAC-code.
    /// Inputs: <c>dacPos</c> = positive cal-DAC code (e.g. +10000), <c>measPos</c> = true volts at pos cal.
    ///         <c>dacNeg</c> = negative cal-DAC code, <c>measNeg</c> = true volts at neg cal.
    /// </summary>
    public static double Scale(int dacPos, double measPos, int dacNeg, double measNeg)
    {
        // Example: dacPos 10000 at 1.02 V and dacNeg -10000 at -0.98 V give denom 2.0 and a scale
        // of 10000 codes per volt.
        var denom = measPos - measNeg;
        // When the readings nearly coincide the scale is 0, so Offset returns dacPos and
        // CodeForVoltage then gives dacPos for every target.
        return Math.Abs(denom) < 1e-12 ? 0.0 : (dacPos - dacNeg) / denom;
    }

    /// <summary>
    /// This is the intercept of the line through the positive point. For the example above it is
    /// 10000 - 1.02 * 10000 = -200.
    /// </summary>
    public static double Offset(int dacPos, double measPos, double scale)
        => dacPos - measPos * scale;

    /// <summary>
    /// Given the fit and a target voltage, produce the DAC code that should produce
    /// that voltage.
    /// </summary>
    public static int CodeForVoltage(int dacPos, double measPos, int dacNeg, double measNeg,
                                     double targetV)
    {
        // Scale and offset are recomputed on every call, so repeated targets repeat the same
        // arithmetic.
        var scale = Scale(dacPos, measPos, dacNeg, measNeg);
        // Continuing the example, a 1.0 V target gives 1.0 * 10000 - 200 = 9800.
        var offset = Offset(dacPos, measPos, scale);
        // AwayFromZero, not ToEven: midpoints round away from zero.
        return (int)Math.Round(targetV * scale + offset, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Percent error between measured volts and a nominal target.
    /// For a zero target the absolute difference is returned instead.
    /// </summary>
    public static double ErrorPercent(double measured, double target)
    {
        // For a zero target the result is a difference in volts, not a percent. For example, a
        // reading of 0.003 against 0 returns 0.003.
        if (Math.Abs(target) < 1e-12) return measured - target;
        // Example: 10.2 measured against a 10 target gives +2.0, and 9.8 gives -2.0.
        return (measured - target) / target * 100.0;
    }
}
