/*
 * Startup order matters: default presets are registered before any window exists. The shared
 * ColourStore reads colours.json under the resolved root's settings folder, or under the
 * executable folder when no root is found. It is applied to a newly discovered brush registry
 * three times: before the window is built, when it opens, and 250 ms later.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using WELVALIX.App.Views;
using WELVALIX.App.Theming;
using WELVALIX.App.Startup;
using Avalonia.Threading;
using WELVALIX.Core.UI;
using WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.App;

public class App : Application
{
    /// <summary>
    /// Process-wide colour-override store, applied to the brush registry
    /// at startup and again once the main window has opened.
    /// </summary>
    public static ColourOverrideStore ColourStore { get; } = new(
        Path.Combine(WelvalixRootResolver.FindRoot(AppContext.BaseDirectory) ?? AppContext.BaseDirectory,
            "settings", "colours.json"));

    public override void Initialize()
    {
        // Loads the resources and styles declared in App.axaml, so the theme brushes exist before
        // overrides are applied to them.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        PresetRegistry.RegisterDefaults();

        // Under any other lifetime no window is created, and only the preset registration runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Apply persisted field-colour overrides to the brush registry
            // before the MainWindow is created.
            ColourStore.ApplyTo(WelvalixBrushRegistry.Discover());

            // The root passed here may be null, whereas the store path falls back to the
            // executable folder.
            var window = new MainWindow(default, WelvalixRootResolver.FindRoot(AppContext.BaseDirectory));
            desktop.MainWindow = window;
            window.Opened += (_, _) =>
            {
                StartupSplashProcess.Stop();
                // Flush the colour overrides onto the live brushes once the
                // window is on-screen, and once more shortly afterwards.
                ColourStore.ApplyTo(WelvalixBrushRegistry.Discover());
                var deferredColourFlush = new Action(() => ColourStore.ApplyTo(WelvalixBrushRegistry.Discover()));
                DispatcherTimer.RunOnce(deferredColourFlush, TimeSpan.FromMilliseconds(250));
                WELVALIX.App.Views.Welvalix.WelvalixOffsetMismatchPrompt.MaybePostStartupWarning(() => window);
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
