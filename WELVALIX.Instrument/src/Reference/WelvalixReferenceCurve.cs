/*
 * Generates ideal voltage–current loops of N samples over one drive period, in units where the
 * drive amplitude and the series reference resistance are 1. Linear parts reduce to a complex
 * impedance fed to Linear. Memoryless nonlinear parts go through Nonlinear, which solves each
 * sample on its own by bisection. Capacitor-plus-nonlinear parts go through ReactiveNonlinear,
 * which must integrate in time because the capacitor voltage depends on its history.
 */
namespace WELVALIX.Instrument.Reference;

/// <summary>Synthetic reference traces for common component types against a unit series reference resistance: linear networks are computed analytically, memoryless nonlinear parts by solving the series circuit per sample, and clamped capacitors by integrating the series circuit with forward Euler.</summary>
public static class WelvalixReferenceCurve
{
    public const int N = 96;
    static double T(int k) => 2 * Math.PI * k / N;

    /// <summary>Trace of a linear impedance Z = zReal + j·zImag (normalised to the series reference) driven by a unit sine: I = 1/(1 + Z), V = Z/(1 + Z), sampled over one period and returned in reversed sample order.</summary>
    public static (double[] V, double[] I) Linear(double zReal, double zImag)
    {
        double a = 1 + zReal, b = zImag, den = a * a + b * b;
        double ma = a / den, mb = -b / den;                 // current: 1/(1 + Z)
        // er and ei are the real and imaginary parts of Z·conj(1 + Z)/|1 + Z|² = Z/(1 + Z). mb
        // likewise carries the conjugate's minus sign. Each sample projects a phasor as re·sin τ +
        // im·cos τ.
        double er = (zReal * a + zImag * b) / den, ei = (zImag * a - zReal * b) / den;
        var v = new double[N]; var i = new double[N];
        for (int k = 0; k < N; k++)
        {
            double s = Math.Sin(T(k)), c = Math.Cos(T(k));
            i[k] = ma * s + mb * c;
            v[k] = er * s + ei * c;
        }
        var vx = new double[N]; var ix = new double[N];
        // Index (N − j) % N keeps sample 0 in place and runs the rest backwards, which reverses
        // the direction of travel and so the sign of the shoelace area. With N = 96, output 1 is
        // input 95.
        for (int j = 0; j < N; j++) { vx[j] = v[(N - j) % N]; ix[j] = i[(N - j) % N]; }   // reversed sample order
        return (vx, ix);
    }
    public static (double[] V, double[] I) Resistor(double rOverRs) => Linear(rOverRs, 0);
    public static (double[] V, double[] I) Capacitor(double xcOverRs) => Linear(0, -xcOverRs);
    public static (double[] V, double[] I) Inductor(double xlOverRs) => Linear(0, xlOverRs);
    public static (double[] V, double[] I) SeriesRC(double rOverRs, double xcOverRs) => Linear(rOverRs, -xcOverRs);
    public static (double[] V, double[] I) SeriesRL(double rOverRs, double xlOverRs) => Linear(rOverRs, xlOverRs);

    /// <summary>A resistor in parallel with a capacitor, converted to its equivalent series impedance.</summary>
    public static (double[] V, double[] I) ParallelRC(double rOverRs, double xcOverRs)
    {
        // The parallel admittance is G + jB with G = 1/R and B = 1/Xc. Inverting it gives a series
        // resistance G/|Y|² and a reactance −B/|Y|².
        double zr = 1 / rOverRs, zi = 1 / xcOverRs, den = zr * zr + zi * zi;
        return Linear(zr / den, -zi / den);
    }

    /// <summary>A memoryless nonlinear part with current i(v) in series with the unit reference, driven by a unit sine: per sample, solve v + i(v) = sin τ.</summary>
    public static (double[] V, double[] I) Nonlinear(Func<double, double> iv)
    {
        var v = new double[N]; var i = new double[N];
        for (int k = 0; k < N; k++)
        {
            double s = Math.Sin(T(k));
            double x = SolveVdut(iv, s);
            v[k] = x;
            // The unit reference resistor carries the part's current, so that current is the drive
            // minus the part's voltage.
            i[k] = s - x;
        }
        return (v, i);
    }

    /// <summary>Bisect v + g(v) = vs on [−2, 2] with 60 halvings.</summary>
    static double SolveVdut(Func<double, double> g, double vs)
    {
        double lo = -2, hi = 2;
        // Keeps the root bracketed provided v + g(v) rises with v. 60 halvings shrink the width-4
        // interval to 4/2^60. A drive that [−2, 2] cannot reach pins the result to an end.
        for (int it = 0; it < 60; it++) { double m = 0.5 * (lo + hi); if (m + g(m) < vs) lo = m; else hi = m; }
        return 0.5 * (lo + hi);
    }

    /// <summary>Ideal diode with forward voltage <paramref name="vf"/> and on-resistance <paramref name="rOn"/>: (vd − Vf)/rOn above the knee in the given polarity, else 0.</summary>
    static double DiodeIV(double v, double vf, int polarity, double rOn) { double vd = polarity * v; return vd > vf ? polarity * (vd - vf) / rOn : 0; }

    /// <summary>A single diode in the given polarity.</summary>
    public static (double[] V, double[] I) Diode(double vf, int polarity, double rOn) => Nonlinear(v => DiodeIV(v, vf, polarity, rOn));

    /// <summary>Zener i(v) = (v − Vf)/rOn above Vf, (v + Vz)/rOn below −Vz, else 0.</summary>
    public static (double[] V, double[] I) Zener(double vf, double vz, double rOn) => Nonlinear(v => v > vf ? (v - vf) / rOn : v < -vz ? (v + vz) / rOn : 0);

    /// <summary>Anti-parallel diode pair: the sum of a forward and a reverse diode.</summary>
    public static (double[] V, double[] I) AntiParallelDiodes(double vf, double rOn) => Nonlinear(v => DiodeIV(v, vf, 1, rOn) + DiodeIV(v, vf, -1, rOn));

    /// <summary>A diode with a parallel leakage resistance <paramref name="rLeak"/>.</summary>
    public static (double[] V, double[] I) DiodeWithLeak(double vf, int polarity, double rOn, double rLeak) => Nonlinear(v => DiodeIV(v, vf, polarity, rOn) + v / rLeak);

    /// <summary>A capacitor with a parallel nonlinear branch g(v), in series with the unit reference: integrate dv/dτ = (Xc/Rs)·(sin τ − v − g(v)) with forward Euler on a 16× finer grid, run 60 periods to settle, then sample one period and return it in reversed sample order.</summary>
    public static (double[] V, double[] I) ReactiveNonlinear(double xcOverRs, Func<double, double> g)
    {
        int m = N * 16;                                       // finely-sampled integration grid
        double h = 2 * Math.PI / m;
        double vd = 0;
        // Starting from zero, 60 periods let the start-up transient decay, since the decay rate
        // scales with xcOverRs.
        for (int pass = 0; pass < 60; pass++)
        {
            for (int k = 0; k < m; k++) { double s = Math.Sin(k * h); vd += h * xcOverRs * (s - vd - g(vd)); }
        }
        var v = new double[N]; var i = new double[N];
        for (int k = 0; k < m; k++)
        {
            double s = Math.Sin(k * h);
            // Each sample is taken before that step's update, so sample q holds the state at τ =
            // 2πq/N, the same grid Linear uses.
            if (k % 16 == 0) { int q = k / 16; v[q] = vd; i[q] = s - vd; }
            vd += h * xcOverRs * (s - vd - g(vd));
        }
        var vx = new double[N]; var ix = new double[N];
        for (int j = 0; j < N; j++) { vx[j] = v[(N - j) % N]; ix[j] = i[(N - j) % N]; }
        return (vx, ix);
    }
    public static (double[] V, double[] I) ClampedCapacitor(double xcOverRs, double vClamp, double rOn, int clampPolarity = -1) => ReactiveNonlinear(xcOverRs, v => DiodeIV(v, vClamp, clampPolarity, rOn));
    public static (double[] V, double[] I) DoublyClampedCapacitor(double xcOverRs, double vClamp, double rOn) => ReactiveNonlinear(xcOverRs, v => DiodeIV(v, vClamp, 1, rOn) + DiodeIV(v, vClamp, -1, rOn));
}
