/*
 * Formats a live reading to three decimals, sending amps through the engineering-notation current
 * formatter.
 */
namespace WELVALIX.Core.UI;

public static class LiveStatusValueFormatter
{
    public static string Format(double value, string unit)
    {
        // Only the exact unit "A" takes this path.
        if (unit == "A")
            return EngineeringNotation.FormatCurrent(value, decimalPlaces: 3);

        if (string.IsNullOrEmpty(unit))
            return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

        // Example: 1.23456 with "V" gives "1.235 V", always using a dot as the decimal separator.
        return value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
    }
}
