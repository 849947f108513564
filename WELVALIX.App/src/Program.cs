/*
 * Chooses at startup which Avalonia application to run: a separate splash process when invoked
 * with the splash flag, otherwise the main App, optionally in a verification mode that suppresses
 * launching the splash.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Fonts.Inter;
using WELVALIX.App;
using WELVALIX.App.Startup;

namespace WELVALIX.App;

public static class Program
{
    /// <summary>
    /// Value passed with <c>--uitest=</c>; null on a normal run.  When set, the
    /// startup splash process is not launched.
    /// </summary>
    public static string? UiTestBlock { get; private set; }

    /// <summary>
    /// Entry point. Branches on arguments before Avalonia starts:
    ///   --splash  → render the undocked splash window in its own process (invoked by the launcher)
    ///   (default) → start the main window, launching the splash beforehand
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Matched case-insensitively anywhere in the arguments; returning afterwards guarantees a
        // splash process never also starts the main window or launches another splash.
        if (Array.Exists(args, a => string.Equals(a, "--splash", StringComparison.OrdinalIgnoreCase)))
        {
            AppBuilder.Configure<SplashApp>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .StartWithClassicDesktopLifetime(args);
            return;
        }

        // Verification hook — no-ops without the flag, which no end user sets.
        foreach (var arg in args)
            if (arg.StartsWith("--uitest=", StringComparison.OrdinalIgnoreCase))
                UiTestBlock = arg["--uitest=".Length..];

        // Each matching argument overwrites the previous one, so the last --uitest= value wins;
        // the text after the prefix is kept as given.
        if (UiTestBlock is null)   // a verification run skips the splash
            StartupSplashProcess.TryLaunch();

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
