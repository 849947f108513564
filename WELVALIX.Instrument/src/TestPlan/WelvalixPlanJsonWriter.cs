/*
 * Serialises a plan to indented camelCase JSON with one shared options object and writes it to
 * disk through a temporary file. Save calls ToJsonString, so the file always holds the same text
 * as the in-memory string.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// JSON serializer (System.Text.Json) with camelCase property names and
/// indented output; see TEST_PLAN_SPEC.md §3. The BASE64V arrays on
/// GoldenSignature and History.V / History.I are written via
/// <see cref="CompactDoubleArrayConverter"/> — one JSON string per
/// array instead of one element per value — so the plan file stays
/// the same shape but shrinks for any non-trivial capture.
/// </summary>
public static class WelvalixPlanJsonWriter
{
    /// <summary>
    /// Built once and shared by every call; enums are written as member names and null properties
    /// are left out.
    /// </summary>
    private static readonly JsonSerializerOptions Options = BuildOptions();

    private static JsonSerializerOptions BuildOptions()
        => new JsonSerializerOptions
        {
            WriteIndented               = true,
            PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
            Converters                  =
            {
                new JsonStringEnumConverter(),
                new CompactDoubleArrayConverter(),
            },
        };

    public static string ToJsonString(WelvalixPlanFile plan)
        => JsonSerializer.Serialize(plan, Options);

    /// <summary>
    /// Atomic-rename write — never lands a half-written or truncated JSON file
    /// on disk. Routing every save through this helper keeps that invariant
    /// from being broken by a plain File.WriteAllText call site.
    /// </summary>
    public static void Save(WelvalixPlanFile plan, string path)
    {
        // The temporary file sits next to the target, so the final Replace or Move stays within
        // one directory; a leftover .tmp from an earlier save is overwritten.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJsonString(plan));
        // File.Replace needs an existing destination, hence the Move branch for a first save;
        // passing no backup name means the old file is not kept.
        if (File.Exists(path)) File.Replace(tmp, path, destinationBackupFileName: null);
        else File.Move(tmp, path);
    }
}
