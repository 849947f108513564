/*
 * Holds a whole-hour display offset from UTC in one shared instance. The offset is read from the
 * settings file under the resolved root when the instance is first built. SetOffsetHours checks a
 * new value, writes it back to that file and raises Changed. Read and write failures are
 * swallowed, and a failed read falls back to 0.
 */
using System;
using System.IO;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Single source of truth for the display timezone offset from UTC.
/// Initialised once from system_settings.json and kept in memory;
/// calling SetOffsetHours is the only way to change it after startup.
/// </summary>
public sealed class WelvalixTimezoneStore
{
    public static WelvalixTimezoneStore Instance { get; } = new();

    public static readonly int[] OffsetOptions =
    {
        -12, -11, -10, -9, -8, -7, -6, -5, -4, -3, -2, -1,
          0,   1,   2,   3,   4,   5,   6,   7,   8,   9,  10,  11,  12, 13, 14
    };

    private int _offsetHours;

    private WelvalixTimezoneStore() { _offsetHours = LoadPersisted(); }

    public int OffsetHours => _offsetHours;

    /// <summary>
    /// Adds the offset whatever the DateTime's Kind: 10:00 with an offset of -5 gives 05:00.
    /// </summary>
    public DateTime ToLocal(DateTime utc) => utc.AddHours(_offsetHours);

    public void SetOffsetHours(int hours)
    {
        // Values outside OffsetOptions, such as 15, are ignored. Setting the current value again
        // is a no-op, so Changed only fires on a real change.
        if (Array.IndexOf(OffsetOptions, hours) < 0 || hours == _offsetHours) return;
        _offsetHours = hours;
        Persist();
        Changed?.Invoke();
    }

    public event Action? Changed;

    private static int LoadPersisted()
    {
        try
        {
            var path = SettingsPath();
            if (path != null && File.Exists(path))
                return SystemSettings.Load(path).Welvalix.TimezoneOffsetHours;
        }
        catch { }
        // Reached when there is no root, no file, or any exception.
        return 0;
    }

    private void Persist()
    {
        try
        {
            var path = SettingsPath();
            if (path == null) return;
            // Loading the existing file first keeps its other settings. A fresh object is only
            // used when the file is absent.
            var settings = File.Exists(path) ? SystemSettings.Load(path) : new SystemSettings();
            settings.Welvalix.TimezoneOffsetHours = _offsetHours;
            settings.Save(path);
        }
        catch { }
    }

    private static string? SettingsPath()
    {
        var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        return root != null ? Path.Combine(root, "settings", "system_settings.json") : null;
    }
}
