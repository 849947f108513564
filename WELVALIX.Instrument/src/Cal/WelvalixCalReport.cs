/*
 * Renders one calibration run as markdown in a fixed order: header lines, a verification table
 * with a per-point pass or fail, two tables of captured values, then an overall result line. Any
 * failing verification row turns the final result to FAIL. Table lays out each section as a padded
 * pipe table, and FileStem derives a file-name stem from the same serial and cert ID. Numbers use
 * the invariant culture, so the output does not depend on the machine's locale.
 */
using System.Globalization;
using System.Text;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Cal;

/// <summary>
/// One captured point of the calibration verification pass: what the
/// procedure TARGETED, what was MEASURED, and the resulting error. Drives the
/// markdown report.
/// </summary>
/// <param name="Label">Human label (e.g. "+10 V").</param>
/// <param name="TargetVolts">Commanded volts at this point.</param>
/// <param name="MeasuredVolts">Measured volts at this point.</param>
public readonly record struct WelvalixCalVerifyPoint(string Label, double TargetVolts, double MeasuredVolts);

/// <summary>
/// Pure builders for the calibration test-report artifact: a title, then
/// Date / Serial / Cal Cert ID / Reference headers, verification table,
/// captured ADC-count table, captured DAC-code table, pass/fail.
///
/// Pure + host-testable: no driver, no UI, no file IO —
/// <see cref="Build"/> returns the markdown string.
/// </summary>
public static class WelvalixCalReport
{
    /// <summary>|error| ≤ this percent is a PASS.</summary>
    public const double PassThresholdPercent = 0.05;

    /// <summary>
    /// Build the standard markdown report. <paramref name="cal"/> supplies the
    /// Cert ID / Serial headers and the captured counts + captured DAC codes;
    /// <paramref name="points"/> the verification points; <paramref name="referenceInfo"/>
    /// the reference instrument the user entered; <paramref name="dateTime"/>
    /// the report timestamp (caller-supplied so the builder stays pure).
    /// </summary>
    public static string Build(
        WelvalixCalibration cal,
        IReadOnlyList<WelvalixCalVerifyPoint> points,
        string referenceInfo,
        string dateTime)
    {
        static string V(double v) => v.ToString("0.00000", CultureInfo.InvariantCulture);
        static string I(int n) => n.ToString(CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        Line("# WELVALIX100 Calibration Report");
        Line("");
        Line($"- **Date:** {dateTime}");
        // A blank or whitespace serial or cert ID shows a placeholder instead of an empty field.
        Line($"- **Serial:** {(string.IsNullOrWhiteSpace(cal.Serial) ? "(not entered)" : cal.Serial)}");
        Line($"- **Cal Cert ID:** {(string.IsNullOrWhiteSpace(cal.CalCertId) ? "(none)" : cal.CalCertId)}");
        Line($"- **Reference:** {referenceInfo}");
        Line("");

        // --- Verification table (Target → Measured). -----------------------
        Line("## Verification");
        Line("");
        // Starts true, so an empty point list yields a PASS result under an empty verification
        // table.
        bool allPass = true;
        var rows = new List<string[]>();
        foreach (var p in points)
        {
            double err = WelvalixTwoPointDacCal.ErrorPercent(p.MeasuredVolts, p.TargetVolts);
            // Targets within 1e-12 V of zero count as zero, since a percentage of a zero target
            // has no meaning.
            bool zeroTarget = Math.Abs(p.TargetVolts) < 1e-12;
            string errStr;
            if (!zeroTarget)
            {
                // The two-section format always shows a sign, so an error of 0.0312 prints as
                // '+0.0312 %'. Adding 0.0 turns the negative zero of a reading exactly on a negative
                // target into +0, which prints as '+0.0000 %'.
                errStr = (err + 0.0).ToString("+0.0000;-0.0000", CultureInfo.InvariantCulture) + " %";
            }
            else
            {
                // Zero-volt point: show the absolute offset in mV instead of
                // a percentage of a zero target.
                double measuredMilli = p.MeasuredVolts * 1000.0;
                errStr = measuredMilli.ToString("0.000", CultureInfo.InvariantCulture) + " mV";
            }
            string status = errStr;
            // A zero point passes when |measured| is under 1 mV; for example 0.0004 V prints as
            // '0.400 mV' and passes. Other points pass when |error| ≤ 0.05 %, so '+0.0600 %'
            // fails.
            bool pass = zeroTarget ? Math.Abs(p.MeasuredVolts) < 0.001 : Math.Abs(err) <= PassThresholdPercent;
            // The FAIL marker is appended to the error text, which widens that cell; Table pads
            // the whole column to fit.
            if (!pass) { allPass = false; status += "  FAIL"; }
            rows.Add([p.Label, V(p.TargetVolts), V(p.MeasuredVolts), status]);
        }
        Table(sb, ["Point", "Target (V)", "Measured (V)", "Error"], ['L', 'R', 'R', 'R'], rows);
        Line("");

        // --- Captured ADC counts. ------------------------------------------
        Line("## ADC counts captured");
        Line("");
        Table(sb, ["Point", "ADC0", "ADC1"], ['L', 'R', 'R'],
        [
            ["+10 V", I(cal.Adc0At10V), I(cal.Adc1At10V)],
            ["0 V",   I(cal.Adc0At0V),  I(cal.Adc1At0V)],
            ["-10 V", I(cal.Adc0AtNeg10V), I(cal.Adc1AtNeg10V)],
        ]);
        Line("");

        // --- Captured DAC codes. -------------------------------------------
        Line("## Captured DAC codes");
        Line("");
        Table(sb, ["Point", "DAC code"], ['L', 'R'],
        [
            ["+10 V", I(cal.DacAt10V)],
            ["+1 V",  I(cal.DacAt1V)],
            ["0 V",   I(cal.DacAt0V)],
            ["-1 V",  I(cal.DacAtNeg1V)],
            ["-10 V", I(cal.DacAtNeg10V)],
        ]);
        Line("");

        // The threshold is printed with '0.####', so 0.05 appears as '0.05'.
        Line(allPass
            ? $"**Result: PASS** — all verification errors within {PassThresholdPercent.ToString("0.####", CultureInfo.InvariantCulture)} %."
            : "**Result: FAIL** — one or more points exceeded the error threshold (see the FAIL rows).");

        return sb.ToString();

        // Line emits plain "\n" line endings.
        void Line(string s = "")
            => sb.Append(s).Append('\n');
    }

    /// <summary>
    /// One GitHub-Flavored-Markdown pipe table with every column padded to its
    /// widest entry, so the source text reads as a ruled table rather than
    /// ragged pipes. <paramref name="align"/> per column: 'L' left, 'R' right.
    /// </summary>
    private static void Table(StringBuilder sb, string[] headers, char[] align, List<string[]> rows)
    {
        // Each row needs at least as many cells as there are headers; extra cells are ignored.
        int n = headers.Length;
        var w = new int[n];
        for (int c = 0; c < n; c++)
        {
            // Column width is the longest of the header and every cell in that column. 'Target
            // (V)' is 10 characters, so a value like '10.00000' (8 characters) is padded to 10.
            w[c] = headers[c].Length;
            foreach (var r in rows) w[c] = Math.Max(w[c], r[c].Length);
        }
        string Cell(string s, int c) => align[c] == 'R' ? s.PadLeft(w[c]) : s.PadRight(w[c]);
        string RowText(IReadOnlyList<string> cells)
            => "| " + string.Join(" | ", Enumerable.Range(0, n).Select(c => Cell(cells[c], c))) + " |";

        sb.Append(RowText(headers)).Append('\n');
        // Separator cells are also exactly w[c] wide: w-1 dashes then ':' for right alignment, or
        // ':' then dashes for left. A right-aligned column of width 10 gets '---------:'.
        var sep = Enumerable.Range(0, n)
            .Select(c => align[c] == 'R' ? new string('-', w[c] - 1) + ":" : ":" + new string('-', w[c] - 1))
            .ToArray();
        sb.Append(RowText(sep)).Append('\n');
        foreach (var r in rows) sb.Append(RowText(r)).Append('\n');
    }

    /// <summary>Conventional report file stem built from serial and cert ID;
    /// falls back to a placeholder when a field is empty.</summary>
    public static string FileStem(WelvalixCalibration cal)
    {
        // Empty fields become NOSERIAL or NOCERT. Otherwise Safe replaces every character except
        // letters, digits, '-' and '_' with '_', so serial 'A1 /7' becomes 'A1__7'.
        string serial = string.IsNullOrWhiteSpace(cal.Serial) ? "NOSERIAL" : Safe(cal.Serial);
        string cert = string.IsNullOrWhiteSpace(cal.CalCertId) ? "NOCERT" : Safe(cal.CalCertId);
        return $"WELVALIX_Cal_{serial}_{cert}";
    }

    private static string Safe(string s)
    {
        var sb = new StringBuilder(s.Length);
        // char.IsLetterOrDigit also accepts non-ASCII Unicode letters, so those pass through
        // unchanged.
        foreach (char c in s)
            sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
        return sb.ToString();
    }
}
