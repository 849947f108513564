/*
 * Startup check of the display time zone: when the whole-hour offset from UTC chosen in Settings
 * (WelvalixTimezoneStore, which shifts on-screen timestamps) differs from this computer's own UTC
 * offset, one warning goes to the notification feed. Clicking it opens the settings window on the
 * main window's session, where the offset is picked. The suppressOffsetMismatchPrompt setting
 * turns the check off.
 */
using System;
using System.IO;
using Avalonia.Controls;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>Warns once at startup when the chosen display offset is not the machine's offset.</summary>
public static class WelvalixOffsetMismatchPrompt
{
    /// <summary>
    /// Posts the warning when the offsets differ and the prompt is not suppressed; does nothing
    /// otherwise. <paramref name="owner"/> gives the window that owns the settings dialog.
    /// </summary>
    public static void MaybePostStartupWarning(Func<Window> owner)
    {
        if (IsSuppressed()) return;
        var chosen = TimeSpan.FromHours(WelvalixTimezoneStore.Instance.OffsetHours);
        var machine = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
        if (chosen == machine) return;
        NotificationService.Instance.Post(NotificationSeverity.Warning, "Time zone",
            $"Timestamps are shown at {Label(chosen)}, but this computer is at {Label(machine)}. " +
            "Click to open Settings and choose the local offset from UTC.",
            () => _ = new WelvalixSettingsWindow((owner() as MainWindow)?.WelvalixSession!).ShowDialog(owner()));
    }

    /// <summary>True when system_settings.json under the resolved root asks for no prompt.</summary>
    private static bool IsSuppressed()
    {
        var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        var path = root != null ? Path.Combine(root, "settings", "system_settings.json") : null;
        return path != null && File.Exists(path) && SystemSettings.Load(path).Welvalix.SuppressOffsetMismatchPrompt;
    }

    /// <summary>"UTC", "UTC+2", "UTC-5" or "UTC+5.5", as the settings window labels offsets.</summary>
    private static string Label(TimeSpan offset) =>
        offset == TimeSpan.Zero ? "UTC" : $"UTC{(offset > TimeSpan.Zero ? "+" : "")}{offset.TotalHours:0.##}";
}
