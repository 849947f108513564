/*
 * Turns an WelvalixUutFile into indented camelCase JSON and back, writing through a temporary file, and
 * rejects input that lacks a serial or a plan. Save and Load share one option builder, so names
 * and converters match in both directions. WelvalixUutSniffer is a lighter, separate check that
 * inspects only the raw JSON shape and never builds an WelvalixUutFile.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Persists an <see cref="WelvalixUutFile"/>: pretty Save (camelCase, string enums, compact double
/// arrays), lenient Load (null + empty-Serial + null-Plan checks BEFORE normalising missing
/// collections, so a malformed .uut reads as "not a UUT file"), plus a cheap text probe.
/// </summary>
public static class WelvalixUutJson
{
    private static readonly JsonSerializerOptions WriteOptions = BuildOptions(write: true);
    private static readonly JsonSerializerOptions ReadOptions = BuildOptions(write: false);

    /// <summary>
    /// Write and read differ only in indentation, null omission and case-insensitive names. Both
    /// register the same converters, so a saved file reads back with the same enum and double-array
    /// encoding.
    /// </summary>
    private static JsonSerializerOptions BuildOptions(bool write)
    {
        var O = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = !write,
        };
        if (write)
        {
            O.WriteIndented = true;
            // Null members, such as an unset Orphaned flag, are left out of the file rather than
            // written as null.
            O.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        }
        O.Converters.Add(new JsonStringEnumConverter());
        O.Converters.Add(new CompactDoubleArrayConverter());
        return O;
    }

    /// <summary>Pretty JSON for <paramref name="uut"/>.</summary>
    public static string ToJsonString(WelvalixUutFile uut) => JsonSerializer.Serialize(uut, WriteOptions);

    /// <summary>Writes pretty JSON atomically: writes <c>path + ".tmp"</c> then moves it over
    /// <paramref name="path"/> (<see cref="File.Replace(string, string, string?)"/>, or
    /// <see cref="File.Move(string, string)"/> when <paramref name="path"/> doesn't exist yet) so
    /// a crash mid-write can never leave a truncated .uut.</summary>
    public static void Save(WelvalixUutFile uut, string path)
    {
        var Tmp = path + ".tmp";
        File.WriteAllText(Tmp, ToJsonString(uut));
        // File.Replace needs an existing destination, hence this branch. Its backup argument is
        // null, so no backup copy is kept.
        if (File.Exists(path))
            File.Replace(Tmp, path, null);
        else
            File.Move(Tmp, path);
    }

    /// <summary>Loads a UUT JSON (case-insensitive, extra fields ignored, missing collections
    /// default in). Returns null instead of throwing on malformed JSON, when Serial is null/empty,
    /// or when Plan is null — checked BEFORE normalising missing collections.</summary>
    public static WelvalixUutFile? FromJsonString(string json)
    {
        try
        {
            var Uut = JsonSerializer.Deserialize<WelvalixUutFile>(json, ReadOptions);
            // These checks run before the ??= lines, so the file is judged as it was read. "{}"
            // leaves Serial empty and returns null. A missing "plan" keeps the initialiser's empty
            // plan and passes; only an explicit "plan": null fails.
            if (Uut is null || string.IsNullOrEmpty(Uut.Serial) || Uut.Plan is null)
                return null;
            // An explicit null in the JSON overwrites the initialised collections, so each one is
            // restored here.
            Uut.Tests ??= new();
            Uut.Audit ??= new();
            Uut.OrphanedPinUids ??= new();
            Uut.Amendments ??= new();
            return Uut;
        }
        catch (JsonException)
        {
            // Only JsonException is turned into null.
            return null;
        }
    }

    /// <summary>Loads a UUT from disk via <see cref="FromJsonString"/>; file-read errors are
    /// not caught.</summary>
    public static WelvalixUutFile? Load(string path) => FromJsonString(File.ReadAllText(path));
}

/// <summary>
/// Cheap text probe for the .uut shape — a shape assertion only, not a parse or tamper check.
/// </summary>
public static class WelvalixUutSniffer
{
    /// <summary>Disk wrapper over <see cref="IsUutJson"/>.</summary>
    public static bool IsUutFile(string path)
    {
        try { return IsUutJson(File.ReadAllText(path)); } catch { return false; }
    }

    /// <summary>True when <paramref name="json"/> looks like a .uut: a JSON object carrying a
    /// non-empty <c>serial</c> string AND a <c>plan</c> property. Never throws; malformed JSON
    /// (or any other parse failure) returns false.</summary>
    public static bool IsUutJson(string json)
    {
        try
        {
            using var Doc = JsonDocument.Parse(json);
            var Root = Doc.RootElement;
            if (Root.ValueKind != JsonValueKind.Object)
                return false;
            // Names are matched case-sensitively here, unlike Load, so {"Serial":"S1","plan":{}}
            // loads but probes false. Any plan value, even null, passes this probe.
            return Root.TryGetProperty("serial", out var Serial)
                && Serial.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(Serial.GetString())
                && Root.TryGetProperty("plan", out _);
        }
        catch { return false; }
    }
}
