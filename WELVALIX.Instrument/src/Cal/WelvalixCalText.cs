/*
 * Builds the text form of a calibration record, one key=value pair per line in a fixed order.
 * Serial and cert lines appear only when they hold non-blank text. One resistance line is written
 * for each entry of WelvalixCalibration.ResistanceCalKeys.
 */
using System.Globalization;
using System.Text;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Cal;

/// <summary>
/// Writes a calibration record as <c>key=value</c> lines.
/// </summary>
public static class WelvalixCalText
{
    public static string Serialize(WelvalixCalibration cal)
    {
        var sb = new StringBuilder();

        // Lines always end in a bare '\n'. Values are turned into text by their own ToString.
        void Line(string key, object val) => sb.Append(key).Append('=').Append(val).Append('\n');

        Line("Calibration date", cal.CalibrationDate);
        if (!string.IsNullOrWhiteSpace(cal.Serial))
            Line("Serial", cal.Serial.Trim());
        if (!string.IsNullOrWhiteSpace(cal.CalCertId))
            Line("CalCertId", cal.CalCertId.Trim());

        Line("DAC@10V", cal.DacAt10V);
        Line("DAC@1V", cal.DacAt1V);
        Line("DAC@0V", cal.DacAt0V);
        Line("DAC@-1V", cal.DacAtNeg1V);
        Line("DAC@-10V", cal.DacAtNeg10V);
        Line("ADC0@10V", cal.Adc0At10V);
        Line("ADC0@0V", cal.Adc0At0V);
        Line("ADC0@-10V", cal.Adc0AtNeg10V);
        Line("ADC1@10V", cal.Adc1At10V);
        Line("ADC1@0V", cal.Adc1At0V);
        Line("ADC1@-10V", cal.Adc1AtNeg10V);
        Line("DCBIAS@10V", cal.DcBiasAt10V);
        Line("DCBIAS@-10V", cal.DcBiasAtNeg10V);

        foreach (var (nominalOhms, key) in WelvalixCalibration.ResistanceCalKeys)
        {
            // A resistance with no measured value is written at its nominal ohms, so the output
            // always holds every resistance key.
            double trueOhms = cal.TrueResistances.TryGetValue(nominalOhms, out var measured)
                ? measured
                : nominalOhms;
            // Invariant culture keeps the decimal point as '.' whatever the machine's locale is.
            Line(key, trueOhms.ToString(CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }
}
