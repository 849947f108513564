/*
 * The one message shape that travels on the bus and into session logs: a microsecond timestamp, a
 * type, a source and a flat map of named fields. On disk each message is one JSON object a line,
 * {"t":..,"type":..,"src":..,<fields>}, so a log stays readable and appendable. Reading a line back
 * gives integral numbers as int (long when they don't fit), other numbers as double, strings,
 * booleans, and arrays or objects as JsonElement.
 */
using System.Text.Json;

namespace WELVALIX.Core.Comms;

public sealed class WelvalixMessage
{
    /// <summary>Capture time in microseconds since the Unix epoch.</summary>
    public long T { get; set; }
    public string Type { get; set; } = "";
    public string Src { get; set; } = "";

    /// <summary>Named payload values; mutable so producers can add fields after construction.</summary>
    public Dictionary<string, object> Fields { get; set; } = new();

    public static long NowMicroseconds() => Automation.AutomationBusMessages.NowMicroseconds();

    /// <summary>Serialises the message as one flat JSON object without a line break.</summary>
    public string ToJsonLine()
    {
        var flat = new Dictionary<string, object?> { ["t"] = T, ["type"] = Type, ["src"] = Src };
        foreach (var kvp in Fields)
            flat[kvp.Key] = kvp.Value;
        return JsonSerializer.Serialize(flat);
    }

    /// <summary>Parses one line written by <see cref="ToJsonLine"/>; null for blank or malformed lines.</summary>
    public static WelvalixMessage? FromJsonLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var msg = new WelvalixMessage();
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                switch (p.Name)
                {
                    case "t" when p.Value.TryGetInt64(out long t): msg.T = t; break;
                    case "type": msg.Type = p.Value.GetString() ?? ""; break;
                    case "src": msg.Src = p.Value.GetString() ?? ""; break;
                    default:
                        if (ReadValue(p.Value) is { } v) msg.Fields[p.Name] = v;
                        break;
                }
            }
            return msg;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static object? ReadValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number when e.TryGetInt32(out int i) => i,
        JsonValueKind.Number when e.TryGetInt64(out long l) => l,
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null => null,
        _ => e.Clone(),
    };
}
