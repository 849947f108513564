// The app's own start path under Avalonia.Headless — App, then MainWindow on the runtime
// folder the build ships (settings/ and instruments/ beside the executable), showing
// MainDisplayView with its section grid and action strip. The UI-test harness counts passes
// and failures and stops acting once cancelled. A device-type ribbon section builds one button
// per DUT of its subset.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using WELVALIX.App.Testing;
using WELVALIX.App.Views;
using WELVALIX.Core.Instruments;
using WELVALIX.Core.UI;

[assembly: AvaloniaTestApplication(typeof(WELVALIX.Tests.App.HeadlessApp))]

namespace WELVALIX.Tests.App;

/// <summary>
/// The assembly attribute above points Avalonia.Headless at this class, so every AvaloniaFact in
/// the assembly runs on the program's own App class on the headless platform.
/// </summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<WELVALIX.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public sealed class StartTests
{
    /// <summary>
    /// Builds the real MainWindow on the runtime root found from the test binary folder, passing
    /// the default value as the first constructor argument, and shows it before the tests look up
    /// its controls.
    /// </summary>
    private static MainWindow Open()
    {
        var window = new MainWindow(default, WelvalixRootResolver.FindRoot(AppContext.BaseDirectory)!);
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void MainWindowOpensOnTheDisplayViewWithItsStrips()
    {
        var window = Open();
        // The display view must be the content of the control named InstrumentContent; pills are
        // matched by runtime type name, so renaming a pill class breaks this test.
        var view = Assert.IsType<MainDisplayView>(window.FindControl<ContentControl>("InstrumentContent")!.Content);
        Assert.Contains(view.GetLogicalDescendants(), c => c is WELVALIX.App.Welvalix.WelvalixSectionGrid);
        var pills = view.FindControl<StackPanel>("ActionStripHost")!.Children.Select(c => c.GetType().Name).ToList();
        Assert.Contains("WelvalixFileMenuPill", pills);
        Assert.Contains("WelvalixModeTestPill", pills);
        Assert.Contains("WelvalixBasicModePill", pills);
        Assert.NotEmpty(view.FindControl<StackPanel>("InfoStripHost")!.Children);
        window.Close();
    }

    [AvaloniaFact]
    public async Task HarnessCountsFailuresAndStopsWhenCancelled()
    {
        var window = Open();
        var h = new UiTestHarness(window);

        // Traced: this label check matches, the next one fails (count 1), and clicking an unknown
        // control fails too (count 2).
        await h.AssertText("HvLabel", "HV Disabled", "matching label");
        await h.AssertText("HvLabel", "HV On", "wrong text");
        await h.ClickControl("NoSuchControl", "missing control");
        Assert.Equal(2, h.FailCount);

        // After Cancel the same failing check is not acted on, so the count stays at 2.
        h.Cancel();
        await h.AssertText("HvLabel", "HV On", "skipped after cancel");
        Assert.Equal(2, h.FailCount);
        window.Close();
    }

    [AvaloniaFact]
    public void DeviceTypeSectionBuildsAButtonPerDutThatSendsItsTag()
    {
        var sent = new List<(string Key, object Value)>();
        var section = new TileDef { Id = "dut", Type = "deviceType" };

        // The builder gets a callback that records each key and value it sends; a subset of two
        // DUTs must give a UniformGrid with one button each, tagged in subset order.
        var grid = Assert.IsType<UniformGrid>(SectionBuilders.Build(section, (k, v) => sent.Add((k, v)), dutSubset: ["NPN", "DIODE"]));
        var buttons = grid.Children.OfType<Button>().ToList();
        // Clicking only the second button must send exactly one value, the DIODE tag under the key
        // dut.selectDut.
        buttons[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(new object?[] { "NPN", "DIODE" }, buttons.Select(b => b.Tag));
        Assert.Equal(("dut.selectDut", (object)"DIODE"), sent.Single());
    }
}
