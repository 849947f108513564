/*
 * Normalises a loosely typed value into a double array for scope readouts, accepting either a
 * ready array or a JSON array.
 */
using System.Text.Json;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Pure value-extraction helpers for the instrument-chrome scope readouts.
/// </summary>
public static class WelvalixScopeFormat
{
    /// <summary>
    /// Extracts a double array from a value that is either a raw double[] or a JSON array
    /// element. Non-numeric JSON items read as 0. Empty array on any non-array shape.
    /// </summary>
    public static double[] ReadDoubleArray(object? value)
    {
        if (value is double[] direct)
        {
            // Returned as the same instance, not a copy, so later writes through either reference
            // are shared.
            return direct;
        }
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Array)
        {
            // Sized from the element count first, then filled in order by the running index.
            double[] result = new double[element.GetArrayLength()];
            int i = 0;
            foreach (JsonElement item in element.EnumerateArray())
            {
                // A numeric item for which TryGetDouble reports false becomes 0. For example, [1,
                // 2.5] yields {1.0, 2.5}.
                result[i++] = item.ValueKind == JsonValueKind.Number && item.TryGetDouble(out double d) ? d : 0.0;
            }
            return result;
        }
        // Anything else, including null or a JSON object, yields an empty array.
        return Array.Empty<double>();
    }
}
