/*
 * Holds the one app-wide choice between the stacked and band layouts for the signature generator.
 * The settings JSON is read when the singleton is created and written back whenever the value
 * changes. Load and save both find the file through SettingsPath and both swallow failures. A
 * failed read falls back to stacked, and a failed write leaves the new value in memory only.
 */
using System;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Whether the Caster menu's Signature Generator renders as an arced-compact
/// column (false, default — narrow high + boxy) or a single horizontal band (true).
///
/// This is a SYSTEM setting, not a per-recipe one: per the user, stacked-vs-horizontal
/// is a preference that follows the operator, not the recipe. So it's stored in
/// system_settings (welvalix.sigGenColumns) and read once at startup, exactly like
/// targetOhmsMax / coilResistanceOhms.
///
/// Shared across the app (one instance), because the Settings window's SIG GEN
/// layout picture and the Casting flyout both reflect it. Loads from
/// system_settings on first use; persists via SetColumns, which the Signature
/// Generator view calls when the operator toggles its layout.
/// </summary>
public sealed class WelvalixSigGenLayoutStore
{
    /// <summary>
    /// The static initializer builds the only instance, so the settings file is read once, no later
    /// than the first access to Instance.
    /// </summary>
    public static WelvalixSigGenLayoutStore Instance { get; } = new();

    /// <summary>
    /// Cached choice. After construction, Columns returns only this field, so changes made to the
    /// file while the app runs are not seen until the next launch.
    /// </summary>
    private bool _columns;

    private WelvalixSigGenLayoutStore()
    {
        _columns = LoadPersisted();
    }

    /// <summary>True = band (horizontal) layout; false = arced (stacked) layout (default).</summary>
    public bool Columns => _columns;

    /// <summary>
    /// Persist the chosen layout on toggle. No-op when unchanged or when there's no
    /// settings file (a stripped-down install) — never throws into the UI loop.
    /// Called by the view that owns the toggle (the Settings dock diagram), so
    /// toggling flips BOTH diagrams at once.
    /// </summary>
    public void SetColumns(bool columns)
    {
        // An unchanged value returns early, so repeated calls with the same choice never touch the
        // file.
        if (_columns == columns) return;
        _columns = columns;
        // The field is updated before Persist runs, so Columns reports the new choice for the rest
        // of the session even if the write fails.
        Persist();
    }

    private static bool LoadPersisted()
    {
        try
        {
            string? path = SettingsPath();
            // A null root or a missing file gives the stacked default (false); the file is never
            // created here.
            if (path is not null && System.IO.File.Exists(path))
                return SystemSettings.Load(path).Welvalix.SigGenColumns;
        }
        catch { }
        // Also reached when reading or parsing throws, so a broken file yields stacked instead of
        // an exception.
        return false;
    }

    private void Persist()
    {
        try
        {
            string? path = SettingsPath();
            // Only an existing file is rewritten; with no file the choice lives in memory until
            // exit.
            if (path is null || !System.IO.File.Exists(path)) return;

            // The whole settings object is loaded and saved back, so every other setting in the
            // file is written out as it was read, beside the changed flag.
            var s = SystemSettings.Load(path);
            s.Welvalix.SigGenColumns = _columns;
            s.Save(path);
        }
        catch
        {
            // UX preference — a failed write only costs the next launch.
        }
    }

    // Path matches Device.SystemSettings.DefaultPath() / WelvalixRootResolver.FindRoot.
    private static string? SettingsPath()
    {
        // The root is resolved from the executable's directory. For a root R the path is
        // R/settings/system_settings.json, and a null root makes both load and save skip the file.
        string? root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        return root is null ? null
            : System.IO.Path.Combine(root, "settings", "system_settings.json");
    }
}
