/*
 * Reads a numeric bus field whatever form it arrived in: a boxed CLR number from an in-process
 * publisher, or a JSON number from a session log. Strings, booleans and other values are not
 * numbers and are refused.
 */
using System.Text.Json;

namespace WELVALIX.Core.Comms;

public static class WelvalixNumericConvert
{
    public static bool TryToDouble(object? value, out double result)
    {
        switch (value)
        {
            case double d: result = d; return true;
            case float f: result = f; return true;
            case int i: result = i; return true;
            case long l: result = l; return true;
            case short s: result = s; return true;
            case byte b: result = b; return true;
            case uint ui: result = ui; return true;
            case ulong ul: result = ul; return true;
            case decimal m: result = (double)m; return true;
            case JsonElement { ValueKind: JsonValueKind.Number } e: result = e.GetDouble(); return true;
            default: result = 0; return false;
        }
    }

    /// <summary>Integral values only; a fractional number is refused rather than truncated.</summary>
    public static bool TryToLong(object? value, out long result)
    {
        switch (value)
        {
            case JsonElement { ValueKind: JsonValueKind.Number } e when e.TryGetInt64(out result): return true;
            case not JsonElement when TryToDouble(value, out double d) && d == Math.Floor(d)
                                      && d >= long.MinValue && d <= long.MaxValue:
                result = (long)d; return true;
            default: result = 0; return false;
        }
    }
}
