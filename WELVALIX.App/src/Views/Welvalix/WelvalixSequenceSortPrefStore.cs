/*
 * Keeps one process-wide strip-width preference, loaded once from the settings JSON when the
 * instance is built and written back on each accepted change. SetStripPercent accepts only values
 * listed in StripOptions that differ from the current rounded value, then persists and raises
 * Changed. Load and save errors are swallowed, so a missing or unreadable file leaves the default
 * of 10 and changes stay in memory only.
 */
using System;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixSequenceSortPrefStore
{
    public static WelvalixSequenceSortPrefStore Instance { get; } = new();

    public static readonly int[] StripOptions = { 5, 10, 15, 20, 25 };

    private double _stripPercent;

    public event Action? Changed;

    private WelvalixSequenceSortPrefStore()
    {
        _stripPercent = LoadPersisted();
    }

    public int StripPercent => (int)Math.Round(_stripPercent);

    public double StripFraction => _stripPercent / 100.0;

    public void SetStripPercent(int percent)
    {
        // A loaded value such as 12.4 reads back as 12, so setting 10 still applies, while setting
        // 12 would not.
        if (Array.IndexOf(StripOptions, percent) < 0 || percent == StripPercent)
            return;

        _stripPercent = percent;
        Persist();
        Changed?.Invoke();
    }

    private static double LoadPersisted()
    {
        double value = 10.0;
        try
        {
            string? path = SettingsPath();
            if (path != null && System.IO.File.Exists(path))
                value = SystemSettings.Load(path).Welvalix.SequenceSortStripPercent;
        }
        catch
        {
        }

        return value;
    }

    private void Persist()
    {
        try
        {
            string? path = SettingsPath();
            // Persist only updates an existing settings file and never creates one.
            if (path == null || !System.IO.File.Exists(path))
                return;

            var settings = SystemSettings.Load(path);
            settings.Welvalix.SequenceSortStripPercent = _stripPercent;
            settings.Save(path);
        }
        catch
        {
        }
    }

    private static string? SettingsPath()
    {
        string? welvalixRoot = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        return welvalixRoot == null ? null : System.IO.Path.Combine(welvalixRoot, "settings", "system_settings.json");
    }
}
