/*
 * Tags each capture as OpenCircuit, Varying or Stable from its per-point current and voltage
 * arrays, and keeps the last changed capture as the baseline for the next comparison. Contact is
 * tested first, and only a capture with contact is compared with the baseline. StableCount counts
 * consecutive Stable results since the last open or change.
 */
namespace WELVALIX.Instrument.Protocol;

using WELVALIX.Instrument.Models;

/// <summary>
/// Per-measurement electrical-activity classification.
///
/// Two thresholds compared against the firmware per-point arrays:
///   Open circuit when every current sample stays within mean(I) +/- (openCircuitPercent% of
///   ohmScaling), where ohmScaling = testVoltage / resistance.
///   Stable across repeats when every current and voltage stays within stablePercent% of
///   testVoltage or ohmScaling of the previous measurement.
///
/// Call Update() for every measurement. StableCount counts the frames with contact since the
/// last open or change.
/// </summary>
public sealed class WelvalixActivityDetector
{
    private double[]? _prevV;
    private double[]? _prevI;

    private int _stableCount;

    public int StableCount { get { return _stableCount; } }

    public WelvalixActivity Update(SignatureCapture frame, double openCircuitPercent, double stablePercent)
    {
        int n = frame.Currents.Length;
        // TestVoltage and Resistance are read through their integer values. For example, 5000 and
        // 1000 give vSpanV 5.0 and ohmScaling 0.005, so a 10 % open threshold gives a band of
        // 0.0005 around the mean. A resistance of zero or less makes the band zero, so any current
        // that differs from the mean counts as contact, and an empty frame reads as open.
        double vSpanV = ((int)frame.TestVoltage) / 1000.0;
        double rOhms = (int)frame.Resistance;
        double ohmScaling = rOhms > 0 ? vSpanV / rOhms : 0.0;

        // Low-current test against the current mean.
        double sum = 0.0;
        for (int i = 0; i < n; i++)
        {
            sum += frame.Currents[i];
        }
        double mean = n > 0 ? sum / n : 0.0;
        double band = openCircuitPercent / 100.0 * ohmScaling;
        bool hasContact = false;
        for (int i = 0; i < n; i++)
        {
            double x = frame.Currents[i];
            if (x > mean + band || x < mean - band)
            {
                hasContact = true;
                break;
            }
        }
        if (!hasContact)
        {
            _stableCount = 0;
            return WelvalixActivity.OpenCircuit;
        }

        _stableCount++;

        // Stability-across-repeats test, per point, against the previous measurement.
        double vPctBand = stablePercent / 100.0 * vSpanV;
        double iPctBand = stablePercent / 100.0 * ohmScaling;
        // The first contact frame after construction has no baseline and is always Varying. An
        // open frame leaves the baseline in place, so the next contact frame is compared with the
        // capture taken before the open. Voltages is indexed up to the current count, so it must
        // be at least as long as Currents.
        bool changed = _prevV == null
            || _prevI == null
            || _prevV.Length != n
            || _prevI.Length != n;
        if (!changed)
        {
            for (int i = 0; i < n; i++)
            {
                double v = frame.Voltages[i];
                double x = frame.Currents[i];
                if (v > _prevV![i] + vPctBand
                    || v < _prevV[i] - vPctBand
                    || x > _prevI![i] + iPctBand
                    || x < _prevI[i] - iPctBand)
                {
                    changed = true;
                    break;
                }
            }
        }
        if (changed)
        {
            _prevV = (double[])frame.Voltages.Clone();
            _prevI = (double[])frame.Currents.Clone();
            _stableCount = 0;
            return WelvalixActivity.Varying;
        }

        return WelvalixActivity.Stable;
    }
}
