/*
 * Loads every instrument descriptor (*.json) in a folder, keyed by its instrument type. A file that
 * does not parse, or names no instrument, is reported on the console and skipped, so one bad file
 * does not hide the others. A missing folder gives an empty map.
 */
using System.Text.Json;

namespace WELVALIX.Core.Instruments;

public static class DescriptorLoader
{
    public static Dictionary<string, InstrumentDescriptor> LoadAll(string dir)
    {
        var result = new Dictionary<string, InstrumentDescriptor>();
        if (!Directory.Exists(dir)) return result;
        foreach (var path in Directory.GetFiles(dir, "*.json").Order(StringComparer.Ordinal))
        {
            try
            {
                var d = JsonSerializer.Deserialize<InstrumentDescriptor>(File.ReadAllText(path));
                if (d is null || string.IsNullOrEmpty(d.Instrument))
                {
                    Console.WriteLine($"[DESCRIPTORS] {Path.GetFileName(path)} names no instrument; skipped");
                    continue;
                }
                result[d.Instrument] = d;
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                Console.WriteLine($"[DESCRIPTORS] {Path.GetFileName(path)} skipped: {ex.Message}");
            }
        }
        return result;
    }
}
