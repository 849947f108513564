/*
 * Applies a change to the settings file in one call. It loads the current file, or starts from
 * defaults when none exists, lets the caller's delegate edit that object, then saves it. Load and
 * save exceptions reach the caller.
 */
using System.IO;

namespace WELVALIX.Core.Settings;

/// <summary>
/// Read-modify-write for the System Settings JSON file — Avalonia-free and
/// headlessly testable. Loads the existing file (or a fresh
/// <see cref="SystemSettings"/> when absent — first-ever write), applies a
/// mutation, then saves through the atomic temp+move helper.
/// </summary>
public static class SettingsMutator
{
    public static void Update(string path, Action<SystemSettings> mutate)
    {
        var settings = File.Exists(path) ? SystemSettings.Load(path) : new SystemSettings();
        mutate(settings);
        settings.Save(path);
    }
}
