/*
 * Parses typed values: TryParseNumeric strips unit letters and parses with the invariant culture.
 * The voltage, current and power helpers return magnitudes, dividing current and power by 1000
 * when they look like milli-units.
 */
using System;
using System.Globalization;

namespace WELVALIX.Core.UI;

public static class ValueParser
{
    public static bool TryParseNumeric(string input, out double value)
    {
        // Letters are removed anywhere in the text and case-sensitively, so "12.5V" and "2 mA"
        // reduce to "12.5" and "2". A lowercase "v" stays and makes parsing fail, and null input
        // throws on Trim.
        string numeric = input.Trim()
            .Replace("V", "").Replace("A", "").Replace("W", "")
            .Replace("m", "").Replace("u", "").Replace("n", "").Replace("k", "")
            .Replace("R", "").Replace("µ", "")
            .Trim();

        return double.TryParse(numeric, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public static int FindClosestIndex(double[] steps, double target)
    {
        int closest = 0;
        // The steps array must not be empty, and ties keep the earlier index: steps 3, 6.5, 13
        // with target 9.75 return 1.
        double minDiff = Math.Abs(steps[0] - target);
        for (int i = 1; i < steps.Length; i++)
        {
            double diff = Math.Abs(steps[i] - target);
            if (diff < minDiff) { minDiff = diff; closest = i; }
        }
        return closest;
    }

    public static double? ParseVoltage(string input)
    {
        if (!TryParseNumeric(input, out double v)) return null;
        return Math.Abs(v);
    }

    public static double? ParseCurrent(string input)
    {
        if (!TryParseNumeric(input, out double a)) return null;
        a = Math.Abs(a);
        // Text containing "mA", or a bare number above 1, is read as milliamps: "250" gives 0.25,
        // while "0.5" stays 0.5.
        if (input.Contains("mA", StringComparison.OrdinalIgnoreCase))
            a /= 1000.0;
        else if (a > 1.0 && !input.Contains("A", StringComparison.OrdinalIgnoreCase))
            a /= 1000.0;
        return a;
    }

    public static double? ParsePower(string input)
    {
        if (!TryParseNumeric(input, out double w)) return null;
        w = Math.Abs(w);
        // Values above 10 without a W are read as milliwatts: "500" gives 0.5, while "500W" stays
        // 500.
        if (input.Contains("mW", StringComparison.OrdinalIgnoreCase))
            w /= 1000.0;
        else if (w > 10.0 && !input.Contains("W", StringComparison.OrdinalIgnoreCase))
            w /= 1000.0;
        return w;
    }
}
