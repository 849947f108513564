/*
 * Holds one process-wide columns-or-rows flag, read from the settings file when the singleton is
 * created and written back on each change, so the choice carries into later runs.
 */
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;
using System;
using System.IO;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Process-wide, persisted library-tab layout preference (columns vs rows).
/// Seeds from <c>Welvalix.ComponentColumns</c> in system_settings.json and writes
/// changes back, so unlike the session-only component-selection store it
/// survives restarts.
/// </summary>
public sealed class WelvalixComponentLayoutStore
{
    private bool _columns;

    public static WelvalixComponentLayoutStore Instance { get; } = new();

    private WelvalixComponentLayoutStore()
    {
        // Read only once, so edits made to the file while the app runs are not picked up.
        _columns = LoadPersisted();
    }

    public bool Columns => _columns;

    public void SetColumns(bool columns)
    {
        // An unchanged value skips the file read and write.
        if (_columns == columns) return;
        _columns = columns;
        Persist();
    }

    /// <summary>
    /// A missing root, a missing file or any load error all give false.
    /// </summary>
    private static bool LoadPersisted()
    {
        try
        {
            var path = SettingsPath();
            if (path is not null && File.Exists(path))
                return SystemSettings.Load(path).Welvalix.ComponentColumns;
        }
        catch { }
        return false;
    }

    private void Persist()
    {
        try
        {
            var path = SettingsPath();
            // Only an existing file is updated, never created; without one, the choice lasts only
            // for this process.
            if (path is null || !File.Exists(path)) return;
            var settings = SystemSettings.Load(path);
            settings.Welvalix.ComponentColumns = _columns;
            settings.Save(path);
        }
        catch { }
    }

    private static string? SettingsPath()
    {
        var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        return root is null ? null : Path.Combine(root, "settings", "system_settings.json");
    }
}
