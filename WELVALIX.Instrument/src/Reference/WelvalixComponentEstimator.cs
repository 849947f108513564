/*
 * Turns a sampled voltage–current loop into an impedance reading and classifies it as open, short,
 * resistive, capacitive or inductive. Estimate derives the magnitude and the sine of the phase
 * from the samples and hands them to FromPolar. FromPolar does the resistance/reactance split and
 * the C or L estimate. It is public so the reading averager can re-run it on averaged magnitude
 * and phase.
 */
namespace WELVALIX.Instrument.Reference;

/// <summary>One connection's reading: impedance, phase, the series R/X split and, given a frequency, a C or L estimate.</summary>
public sealed record WelvalixComponentEstimate(double ImpedanceOhms, double PhaseDegrees, double ResistanceOhms, double ReactanceOhms,
    double? CapacitanceFarads, double? InductanceHenries, WelvalixComponentKind Dominant);

/// <summary>Estimates a series R–C/R–L network from a (V, I) trace: |Z| from the amplitude ratio and sin φ from the trace's shoelace area (positive for a capacitive, leading loop; negative for an inductive, lagging one); R = |Z|·cos φ and |X| = |Z|·|sin φ|, with C or L when a frequency is given.</summary>
public static class WelvalixComponentEstimator
{
    /// <summary>Open/short clamps on |Z|.</summary>
    const double OpenOhms = 5_000_000;
    const double ShortOhms = 2;

    /// <summary>Below this |sin φ| no capacitance or inductance is reported.</summary>
    const double SinPhaseFloor = 0.0175;

    /// <summary>(V, I) -> the impedance of the unknown: |Z| = V/I amplitude ratio, sin φ = shoelace area/(π·V·I), corrected for the sampled fundamental, then the polar split.</summary>
    public static WelvalixComponentEstimate Estimate(double[] volts, double[] currents, double freqHz)
    {
        int n = Math.Min(volts.Length, currents.Length);
        double vRms = Amplitude(volts, n), iRms = Amplitude(currents, n);
        // A near-zero current amplitude is reported as open with infinite impedance, instead of
        // dividing by it.
        if (iRms <= 1e-12) return new(double.PositiveInfinity, 0, double.PositiveInfinity, 0, null, null, WelvalixComponentKind.Open);
        double z = vRms / iRms;
        double area = ShoelaceArea(volts, currents, n);
        // This is sin(x)/x with x = 2π/n. For n = 96 it is about 0.9993, so the correction is tiny
        // at that rate and grows as samples per period drop.
        double binFrac = n >= 3 ? n * Math.Sin(2 * Math.PI / n) / (2 * Math.PI) : 1.0;     // measured fundamental-bin amplitude vs the true one
        // A dead short has no voltage and so no phase: its trace is taken as purely resistive.
        double sinPhi = vRms > 0 ? area / (Math.PI * vRms * iRms * binFrac) : 0;
        return FromPolar(z, sinPhi, freqHz);
    }

    /// <summary>|Z| and sin φ resolved into the series-network part + a C/L estimate: R = |Z|·cos φ, |X| = |Z|·|sin φ|, C = 1/(2π·f·|X|) for the leading (capacitive) loop, L = |X|/(2π·f) for the lagging (inductive) one. Open/short when the impedance is past the clamps.</summary>
    public static WelvalixComponentEstimate FromPolar(double z, double sinPhi, double freqHz)
    {
        sinPhi = Math.Clamp(sinPhi, -1.0, 1.0);
        double cosPhi = Math.Sqrt(Math.Max(0, 1 - sinPhi * sinPhi));       // keep cos φ ≥ 0 for the R/X split
        double phiDeg = Math.Asin(sinPhi) * 180.0 / Math.PI;               // in −90..+90, signed (capacitive +, inductive −)
        double reactance = z * Math.Abs(sinPhi);                           // |X| magnitude
        double resistance = z * cosPhi;                                    // R = |Z| cos φ (a pure R has sin φ = 0 → R = |Z|)
        double w = 2 * Math.PI * freqHz;
        double? c = null, l = null;
        // A zero or negative frequency gives no C or L, only the R/X split.
        if (w > 0 && reactance > 0)
        {
            // The floor is close to sin 1°. Smaller phases give no C or L, since C = 1/(w·|X|)
            // grows without bound as |X| nears zero.
            if (sinPhi > SinPhaseFloor) c = 1.0 / (w * reactance);         // capacitive (leading) loop
            else if (sinPhi < -SinPhaseFloor) l = reactance / w;           // inductive (lagging) loop
        }
        // Open and short are judged on |Z| before the phase, so |Z| = 1 Ω reads as short whatever
        // its phase. Otherwise a reactive kind wins only when |X| > R, that is, |φ| above 45°.
        var kind = z >= OpenOhms ? WelvalixComponentKind.Open
                 : z <= ShortOhms ? WelvalixComponentKind.Short
                 : (reactance > resistance ? (sinPhi > 0 ? WelvalixComponentKind.Capacitive : WelvalixComponentKind.Inductive) : WelvalixComponentKind.Resistive);
        return new WelvalixComponentEstimate(z, phiDeg, resistance, reactance, c, l, kind);
    }

    /// <summary>Peak amplitude of a sinusoid from its mean square: √(2·Σs²/n).</summary>
    static double Amplitude(double[] s, int n)
    {
        if (n <= 0) return 0;
        double sumSq = 0;
        for (int i = 0; i < n; i++) sumSq += s[i] * s[i];
        return Math.Sqrt(2.0 * sumSq / n);
    }

    /// <summary>The shoelace sum over a (V, I) pair: 0.5·Σ (v[i]·i[j] − v[j]·i[i]) with index (i+1) % n.</summary>
    static double ShoelaceArea(double[] v, double[] i, int n)
    {
        double sum = 0;
        for (int i2 = 0; i2 < n; i2++)
        {
            int j = (i2 + 1) % n;
            sum += v[i2] * i[j] - v[j] * i[i2];
        }
        return 0.5 * sum;
    }
}
