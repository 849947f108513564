/*
 * Loads operator colour overrides once, at construction, into the public Overrides map, and writes
 * the whole map back on every SetAndSave. ApplyTo sets each matching brush's Color in place, so
 * anything using that brush instance changes without being rebuilt. Read and write failures are
 * swallowed: an unreadable file starts empty, and a failed save keeps the map in memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using WELVALIX.App;

namespace WELVALIX.App.Theming;

/// <summary>
/// Persists operator colour overrides to a small JSON file so they survive
/// restart. Keys are brush resource names; values are <c>#RRGGBB</c> hex.
/// Legacy key names are migrated to their current names on load.
/// </summary>
public sealed class ColourOverrideStore
{
    private readonly string _path;

    public Dictionary<string, string> Overrides { get; private set; } = new();

    /// <summary>
    /// Each brush's colour from before an override first changed it in this process, keyed by
    /// brush name; the colours window resets to these.
    /// </summary>
    public static Dictionary<string, Color> OriginalColours { get; } = new();

    public ColourOverrideStore(string path)
    {
        _path = path;
        Load();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            var raw = File.ReadAllText(_path);
            var file = JsonSerializer.Deserialize<ColourFile>(raw, JsonOpts);
            if (file?.Overrides is not null)
            {
                // The loaded map replaces the empty default and compares keys case-sensitively, as
                // a deserialized Dictionary does.
                Overrides = file.Overrides;
                foreach (var (oldKey, newKey) in LegacyKeyAliases)
                {
                    // A legacy value moves to its new name only if that name is unset: a file with
                    // both EpicGreen and WelvalixGreen keeps WelvalixGreen's value and drops EpicGreen. The
                    // migrated names reach disk only at the next Save.
                    if (!Overrides.Remove(oldKey, out var v))
                        continue;
                    Overrides.TryAdd(newKey, v);
                }
            }
        }
        catch
        {
            // Corrupt or missing file is fine - fall back to fresh defaults.
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var file = new ColourFile { Overrides = Overrides };
            var raw  = JsonSerializer.Serialize(file, JsonOpts);
            File.WriteAllText(_path, raw);
        }
        catch
        {
            // Disk problems are non-fatal - overrides still apply in memory.
        }
    }

    public void ApplyTo(IEnumerable<(string Key, SolidColorBrush Brush)> brushes)
    {
        foreach (var (key, brush) in brushes)
        {
            // Brushes without an override keep their colour; an unparsable stored value is skipped
            // and stays in the map.
            if (!Overrides.TryGetValue(key, out var hex))
                continue;
            if (TryParseColor(hex, out var color))
            {
                OriginalColours.TryAdd(key, brush.Color);
                brush.Color = color;
            }
        }
    }

    public void SetAndSave(string key, Color colour)
    {
        // Alpha is dropped: R=255, G=128, B=0 saves as "#FF8000", which parses back as an opaque
        // colour.
        Overrides[key] = $"#{colour.R:X2}{colour.G:X2}{colour.B:X2}";
        Save();
    }

    private static bool TryParseColor(string hex, out Color color)
    {
        try
        {
            color = Avalonia.Media.Color.Parse(hex);
            return true;
        }
        catch
        {
            color = default;
            return false;
        }
    }

    /// <summary>
    /// Camel case makes the top-level property "overrides"; the brush names inside the map are
    /// written unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Applied in array order on load, old name on the left, current name on the right.
    /// </summary>
    private static readonly (string OldKey, string NewKey)[] LegacyKeyAliases =
    {
        ("EpicWhite", "WelvalixWhite"),
        ("EpicDarkBg", "WelvalixDarkBg"),
        ("EpicDarkGreen", "WelvalixDarkGreen"),
        ("EpicLabelGrey", "WelvalixLabelGrey"),
        ("EpicLightGrey", "WelvalixLightGrey"),
        ("EpicBorderGrey", "WelvalixBorderGrey"),
        ("EpicGreen", "WelvalixGreen"),
        ("EpicSectionBannerBg", "WelvalixSectionBannerBg"),
        ("EpicWarningRed", "WelvalixWarningRed"),
    };

    private sealed class ColourFile
    {
        public Dictionary<string, string>? Overrides { get; set; }
    }
}
