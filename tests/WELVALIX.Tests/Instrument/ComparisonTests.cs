// Comparing curves: the match readout, the component estimator on synthetic R, C and L
// curves, the short classifier. (The golden classifier is exercised by AutoTestTests.)
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;
using WELVALIX.Instrument.Reference;

namespace WELVALIX.Tests.Instrument;

/// <summary>Synthetic 64-point V-I curves at the device's 5 V / 1 kΩ / 100 Hz operating point.</summary>
internal static class Curves
{
    /// <summary>v = vPeak·sin θ, i = iPeak·sin(θ + lead), θ = −2πk/n: the device's sample order.</summary>
    public static (double[] V, double[] I) Sine(double vPeak, double iPeak, double leadDeg = 0, int n = 64)
    {
        // Phase runs backwards. With n = 64, k = 16 gives θ = −π/2, so that sample of v is −vPeak.
        double Th(int k) => -2 * Math.PI * k / n;
        // Current uses the same θ plus the lead converted to radians. A positive lead puts the
        // current peak ahead of the voltage peak: 90 stands for a capacitor and −90 for an
        // inductor in the tests below.
        return (Enumerable.Range(0, n).Select(k => vPeak * Math.Sin(Th(k))).ToArray(),
                Enumerable.Range(0, n).Select(k => iPeak * Math.Sin(Th(k) + leadDeg * Math.PI / 180)).ToArray());
    }

    /// <summary>A 1 kΩ part behind the 1 kΩ source at 5 V.</summary>
    public static (double[] V, double[] I) Resistor() => Sine(2.5, 0.0025);
    /// <summary>
    /// Short drops no voltage and draws the full 5 V / 1 kΩ = 5 mA. Open sees the whole 5 V with
    /// zero current. Resistor splits it as 2.5 V and 2.5 mA.
    /// </summary>
    public static (double[] V, double[] I) Short() => Sine(0, 0.005);
    public static (double[] V, double[] I) Open() => Sine(5, 0);

    /// <summary>
    /// The arrays are cloned so the capture never shares storage with the tuple it came from. The
    /// settings tag the frame with the 5 V / 1 kΩ / 100 Hz point.
    /// </summary>
    public static SignatureCapture Frame((double[] V, double[] I) c) => new()
    {
        Voltages = (double[])c.V.Clone(), Currents = (double[])c.I.Clone(),
        TestVoltage = WelvalixTestVoltage.V5, Resistance = WelvalixResistance.R1K, Frequency = WelvalixTestFrequency.Hz100,
    };
}

public class ComparisonTests
{
    [Fact]
    public void Compare_reads_a_matching_dut_as_good_and_a_different_one_as_no_match()
    {
        var (g, d) = (Curves.Resistor(), Curves.Short());

        // The last argument, 1.5, is the same threshold passed to Format below. A curve compared
        // with itself must give the full 100 % reading.
        var same = WelvalixMatchReadoutCalc.Compute(g.V, g.I, g.V, g.I, 5, 0.005, 1.5);
        var other = WelvalixMatchReadoutCalc.Compute(g.V, g.I, d.V, d.I, 5, 0.005, 1.5);

        Assert.Equal((true, true, "100.000% MATCH"), (same.Valid, same.IsGood, same.Text));
        Assert.Equal((true, false, "NO MATCH"), (other.Valid, other.IsGood, other.Text));
        // A 63-point DUT curve against a 64-point golden cannot be compared point by point, so the
        // readout is flagged invalid.
        Assert.False(WelvalixMatchReadoutCalc.Compute(g.V, g.I, d.V[1..], d.I[1..], 5, 0.005, 1.5).Valid);
    }

    /// <summary>
    /// The readout is 100 minus the distance, to three decimals and padded to seven characters
    /// (hence the leading space in 98.500). A distance equal to the 1.5 threshold still reads as
    /// good.
    /// </summary>
    [Theory]
    [InlineData(1.5, true, " 98.500% MATCH")]
    [InlineData(19.9996, false, "NO MATCH")]            // shows as 80.000 %: no match
    public void Match_readout_format_rules(double distance, bool good, string text)
        => Assert.Equal((good, text), WelvalixMatchReadoutCalc.Format(distance, 1.5));

    [Theory]
    [InlineData('R', 1000.0, WelvalixComponentKind.Resistive)]
    [InlineData('C', 1e-6, WelvalixComponentKind.Capacitive)]
    [InlineData('L', 1.0, WelvalixComponentKind.Inductive)]
    [InlineData('R', 0.5, WelvalixComponentKind.Short)]
    public void Estimator_reads_the_part_and_its_value_from_the_curve(char part, double value, WelvalixComponentKind kind)
    {
        // ω = 2π·100 ≈ 628.3 rad/s. So 1 µF gives |Z| = 1/(ωC) ≈ 1591.5 Ω, and 1 H gives ωL ≈
        // 628.3 Ω.
        const double f = 100, w = 2 * Math.PI * f;
        double z = part switch { 'R' => value, 'C' => 1 / (w * value), _ => w * value };
        // The 2 V peak divided by |Z| sets the current peak, e.g. 2 mA for 1 kΩ. The capacitor's
        // current leads by 90° and the inductor's lags by 90°.
        var (v, i) = Curves.Sine(2.0, 2.0 / z, part switch { 'C' => 90, 'L' => -90, _ => 0 });

        var est = WelvalixComponentEstimator.Estimate(v, i, f);

        Assert.Equal(kind, est.Dominant);
        // The impedance must land within 0.1 % and the part value within 0.5 %. The 0.5 Ω row is
        // classed as a short yet still reports its resistance.
        Assert.Equal(z, est.ImpedanceOhms, z * 1e-3);
        Assert.Equal(value, part switch { 'R' => est.ResistanceOhms, 'C' => est.CapacitanceFarads!.Value, _ => est.InductanceHenries!.Value }, value * 5e-3);
        // Only the capacitor yields a capacitance and only the inductor an inductance; resistive
        // and short fits leave both null.
        Assert.Equal((part == 'C', part == 'L'), (est.CapacitanceFarads.HasValue, est.InductanceHenries.HasValue));
    }

    [Theory]
    [InlineData("short", true, 0.5, true)]
    [InlineData("open", false, double.PositiveInfinity, false)]
    [InlineData("1ohm-cap", false, 0.0, false)]         // low, but reactive
    [InlineData("2pts", false, double.NaN, false)]
    public void Short_classifier_needs_a_low_resistive_fit(string part, bool isShort, double ohms, bool conductive)
    {
        // short: 0.005 V over 0.01 A is 0.5 Ω, in phase. 1ohm-cap has the same 1 Ω ratio of peaks
        // but a 90° lead, and the fit expected for it is 0 Ω. With n = 2 both samples sit at θ = 0
        // and −π, where sin is practically zero, so the fit expected is NaN.
        var (v, i) = part switch
        {
            "short" => Curves.Sine(0.005, 0.01),
            "open" => Curves.Open(),
            "1ohm-cap" => Curves.Sine(0.01, 0.01, 90),
            _ => Curves.Sine(0.005, 0.01, 0, 2),
        };

        var r = WelvalixShortClassifier.Classify(v, i, thresholdOhms: 10);

        Assert.Equal((isShort, conductive), (r.IsShort, r.Conductive));
        // The tolerance is 0.01 Ω. The open row expects positive infinity because no current
        // flows.
        Assert.Equal(ohms, r.FittedOhms, 0.01);
    }
}
