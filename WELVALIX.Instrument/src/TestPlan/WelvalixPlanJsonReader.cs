/*
 * Turns native-JSON plan text into an WelvalixPlanFile using one shared set of serializer options. Load
 * reads the file and passes the text to FromJsonString, and both turn any failure into null
 * instead of throwing. The options map camelCase property names and read enums by their string
 * names. They also send every double[] through CompactDoubleArrayConverter, which reads and writes
 * the signature arrays.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Reads .welvalix.ept v1 (native JSON). Enums are read and written as strings. <c>double[]</c>
/// values (the signature "V"/"I" arrays) go through <see cref="CompactDoubleArrayConverter"/>,
/// which writes them on a single line.
/// </summary>
public static class WelvalixPlanJsonReader
{
    private static JsonSerializerOptions BuildOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,          // tolerate casing variants
        Converters = { new JsonStringEnumConverter(), new CompactDoubleArrayConverter() },
    };

    /// <summary>
    /// Built once and reused, so every call shares the same converters and the serializer's cached
    /// type metadata.
    /// </summary>
    private static readonly JsonSerializerOptions Options = BuildOptions();

    /// <summary>Parses the native-JSON text; returns null when it can't be parsed.</summary>
    public static WelvalixPlanFile? FromJsonString(string json)
    {
        // The catch covers malformed JSON and type mismatches alike; a document that is just the
        // literal null also yields null.
        try { return JsonSerializer.Deserialize<WelvalixPlanFile>(json, Options); }
        catch { return null; }
    }

    /// <summary>Reads a .welvalix.ept file; returns null on missing/invalid.</summary>
    public static WelvalixPlanFile? Load(string path)
    {
        // Read errors such as a missing file or denied access also become null, so callers see one
        // failure value for every cause.
        try { return FromJsonString(File.ReadAllText(path)); }
        catch { return null; }
    }
}

/// <summary>
/// Writes a <c>double[]</c> as a single-line <c>[a, b, ...]</c> array using round-trip
/// ("R") formatting; reads a JSON array of numbers back as <c>double[]</c>.
/// </summary>
internal sealed class CompactDoubleArrayConverter : JsonConverter<double[]>
{
    public override double[]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Expects the reader on the opening bracket; a JSON null or a lone number here throws
        // JsonException, which FromJsonString turns into a null plan.
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException();
        var list = new System.Collections.Generic.List<double>();
        // Each Read advances one token and the loop stops at the closing bracket; GetDouble throws
        // on any element that is not a number, such as a string or nested array.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
                break;
            list.Add(reader.GetDouble());
        }
        return list.ToArray();
    }

    public override void Write(Utf8JsonWriter writer, double[] value, JsonSerializerOptions options)
    {
        // Whole array as one raw value on one line, invariant culture.
        var sb = new System.Text.StringBuilder(value.Length * 12);
        sb.Append('[');
        for (int i = 0; i < value.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(value[i].ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        sb.Append(']');
        // WriteRawValue emits the text exactly as built, so even with indented output the array
        // stays on one line, for example {1.5, 0.1} becomes [1.5, 0.1].
        writer.WriteRawValue(sb.ToString());
    }
}
