// Shared plumbing for the settings tests: a temp install root (settings/, instruments/ and help/
// copied from the repo) that the app's own root lookup resolves to, because the base directory
// every store and window asks is pointed at it; and the main window opened on that root.
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using WELVALIX.App.Views;
using WELVALIX.Core.Settings;
using WELVALIX.Tests.Core;

namespace WELVALIX.Tests.Settings;

/// <summary>Tests that move the process base directory run alone, after the parallel ones.</summary>
[CollectionDefinition(Collection, DisableParallelization = true)]
public sealed class TempRootCollection
{
    public const string Collection = "Settings temp root";
}

internal sealed class TempRoot : IDisposable
{
    private const string BaseDirKey = "APP_CONTEXT_BASE_DIRECTORY";
    private readonly object? _previousBaseDir = AppContext.GetData(BaseDirKey);
    private readonly TempDir _dir = new();

    public string Path => _dir.Path;
    public string SettingsFile => _dir.Sub("settings", "system_settings.json");

    public TempRoot(Action<SystemSettings>? settings = null)
    {
        var repo = RepoRoot.Find();
        foreach (var sub in new[] { "settings", "instruments", "help" })
        {
            Directory.CreateDirectory(_dir.Sub(sub));
            foreach (var file in Directory.GetFiles(System.IO.Path.Combine(repo, sub)))
                File.Copy(file, _dir.Sub(sub, System.IO.Path.GetFileName(file)));
        }
        if (settings != null) SettingsMutator.Update(SettingsFile, settings);
        AppContext.SetData(BaseDirKey, Path + System.IO.Path.DirectorySeparatorChar);
    }

    /// <summary>The main window as App builds it, on this root.</summary>
    public MainWindow OpenMainWindow()
    {
        var window = new MainWindow(default, Path);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    public void Dispose()
    {
        AppContext.SetData(BaseDirKey, _previousBaseDir);
        _dir.Dispose();
    }

    public static MainDisplayView View(MainWindow window)
        => (MainDisplayView)window.FindControl<ContentControl>("InstrumentContent")!.Content!;

    /// <summary>Settings, Help and the logo, in that order.</summary>
    public static Controls TopRight(MainWindow window) => View(window).FindControl<StackPanel>("TopRightHost")!.Children;

    public static void Click(Control button)
    {
        button.RaiseEvent(new RoutedEventArgs(button is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
