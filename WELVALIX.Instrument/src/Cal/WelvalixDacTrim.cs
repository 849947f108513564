/*
 * Gives the step rules for trimming a DAC by single codes. VoltsPerCode and SlopeSign come from
 * two sampled codes, and Step turns the current error into -1, 0 or +1.
 */
namespace WELVALIX.Instrument.Cal;

/// <summary>
/// The pure rules of the DAC ladder trim — the cheap half of calibration that the
/// two-point fit (<see cref="WelvalixTwoPointDacCal"/>) is a fallback for.
/// </summary>
public static class WelvalixDacTrim
{
    /// <summary>
    /// Magnitude of a one-code step at the supply, in volts: the chord slope between the
    /// two trim codes. 0 when the codes coincide — the caller has no valid sample then.
    /// </summary>
    public static double VoltsPerCode(int codeA, double voltsA, int codeB, double voltsB)
    {
        var dCode = codeA - codeB;
        // Example: code 100 at 1.000 V and code 110 at 1.050 V give 0.005 V per code.
        return dCode == 0 ? 0.0 : Math.Abs((voltsA - voltsB) / dCode);
    }

    /// <summary>
    /// +1 or -1: the sign of the supply's response to a code step, measured rather than
    /// assumed. Returns 1 when the codes coincide and there is no sample to measure.
    /// </summary>
    public static int SlopeSign(int codeA, double voltsA, int codeB, double voltsB)
    {
        if (codeA == codeB) return 1;
        // A rising response or a flat one (zero voltage change) counts as +1.
        return (voltsA - voltsB) / (codeA - codeB) >= 0 ? 1 : -1;
    }

    /// <summary>
    /// The trim servo's rule: the DAC moves by one code, at the measured slope's sign, only
    /// while the measured voltage is more than half an LSB from its target — otherwise
    /// 0 and the rung is at set-point. Without this dead zone the loop rides its sample noise.
    ///
    /// Caller clamps to the 16-bit DAC range and bounds the iteration count.
    /// </summary>
    public static int Step(double measured, double target, double voltsPerCode, int slopeSign = 1)
    {
        var error = measured - target;
        // With 0.005 V per code the dead zone is ±0.0025 V. For a 1.0 V target, 0.998 returns 0
        // and 0.996 keeps stepping.
        if (Math.Abs(error) <= Math.Abs(voltsPerCode) * 0.5) return 0;
        var lift = slopeSign >= 0 ? +1 : -1; // code that moves the output toward target
        // A low reading moves the code in the direction that raises the output. On a falling slope
        // that direction is -1.
        return error < 0 ? lift : -lift;
    }
}
