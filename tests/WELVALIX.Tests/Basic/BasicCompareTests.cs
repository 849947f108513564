// Basic mode on the instrument stand-in, through the main window as the app joins it:
// the Compare pill latches the live part as golden, then the readout view holds each newly settled
// DUT, the scope reads the match and every compare saves a PNG snapshot that the Recent Compares
// strip lists. Auto Freeze holds the last stable trace while the probe is lifted and releases it;
// entered from a compare it drops the golden, and Compare entered from it starts without its trace.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WELVALIX.App.Views;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.Reference;
using WELVALIX.Tests.Instrument;
using WELVALIX.Tests.Settings;

namespace WELVALIX.Tests.Basic;

[Collection(StandIn.Collection)]
public sealed class BasicCompareTests : IDisposable
{
    const string Id = WelvalixSession.InstrumentId;
    readonly TempRoot _root = new();
    readonly string _probe;
    MainWindow? _main;

    public BasicCompareTests()
    {
        _probe = Path.Combine(_root.Path, "probe.txt");
        Probe("r:1000");
        StandIn.setenv("WELVALIX_STUB_DUT_FILE", _probe, 1);
    }

    public void Dispose()
    {
        _main?.Close();
        WelvalixWorkspaceModeStore.Instance.Clear();
        StandIn.unsetenv("WELVALIX_STUB_DUT_FILE");
        _root.Dispose();
    }

    void Probe(string part) => File.WriteAllText(_probe, part + "\n");

    static async Task Until(Func<bool> done, string what)
    {
        for (int t = 0; t < 300 && !done(); t++) await Task.Delay(50);
        Assert.True(done(), what);
    }

    /// <summary>The main window connected to the stand-in, in Basic mode, with the part settled.</summary>
    async Task<MainWindow> OpenBasicAsync()
    {
        _main = _root.OpenMainWindow();
        _main.WelvalixSession!.ConnectClicked();
        await Until(() => _main.WelvalixSession.IsConnected, "connected");
        Press<WelvalixBasicModePill>();
        await Until(() => Text("ActivityLabel").StartsWith("STABLE"), "the live part settles");
        return _main;
    }

    /// <summary>Presses the action-strip pill of type <typeparamref name="T"/> with the mouse.</summary>
    void Press<T>() where T : Control
    {
        _main!.UpdateLayout();
        var button = TempRoot.View(_main).FindControl<StackPanel>("ActionStripHost")!.Children.OfType<T>().Single()
            .GetLogicalDescendants().OfType<WelvalixModeButton>().Single();
        var at = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), _main)!.Value;
        _main.MouseDown(at, MouseButton.Left);
        _main.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A named text of the VI scope (activity label, match readout).</summary>
    string Text(string name) => _main!.GetLogicalDescendants().OfType<WelvalixScopeView>().Single()
        .FindControl<TextBlock>(name)!.Text ?? "";

    static WelvalixBasicHoldStore.Frozen Held => WelvalixBasicHoldStore.Instance.Get(Id);

    [AvaloniaFact]
    public async Task Compare_latches_a_golden_matches_the_same_part_not_another_and_lists_each_snapshot()
    {
        await OpenBasicAsync();

        Press<WelvalixComparePill>();
        await Until(() => WelvalixLatchStore.Instance.GetStage(Id) == WelvalixLatchStage.Tracking, "golden latched");
        Assert.Equal(2.5, Held.RefV.Max(), 0.05);              // the 1 kΩ part behind the 1 kΩ source at 5 V
        Assert.Null(Held.TestV);

        Probe("c:1e-6");
        await Until(() => Held.TestV != null && Text("MatchText") == "NO MATCH", "a different part is no match");
        var capacitor = Held.TestV!;
        await Task.Delay(1100);                                // snapshots are named by the second
        Probe("r:1000");
        await Until(() => Held.TestV != capacitor && Text("MatchText") == "100.000% MATCH", "the same part matches");
        await Until(() => WelvalixCompareLog.List().Count == 2, "two snapshots");

        var saved = WelvalixCompareLog.List();
        Assert.All(saved, e => Assert.Equal(Path.Combine(_root.Path, "basic"), Path.GetDirectoryName(e.Path)));
        Assert.Equal(saved.Select(e => e.Path), Directory.GetFiles(Path.Combine(_root.Path, "basic")).OrderDescending());
        var strip = _main!.GetLogicalDescendants().OfType<WelvalixCompareHistoryView>().Single();
        await Until(() => strip.GetLogicalDescendants().OfType<TextBlock>().Count(t => t.Text!.Contains('\n')) == 2, "two dated cards");
        Assert.True(WelvalixLatchStore.Instance.IsLocked(Id));  // the generator is locked while tracking
    }

    [AvaloniaFact]
    public async Task Auto_freeze_holds_the_last_stable_trace_and_releases_it()
    {
        await OpenBasicAsync();
        Press<WelvalixComparePill>();
        await Until(() => Held.RefV != null, "golden latched");

        Press<WelvalixAutoFreezePill>();
        await Until(() => Held.TestV != null, "the settled part is frozen");
        await Task.Delay(300);
        Assert.True(WelvalixAutoFreezeStore.Instance.IsActive(Id));
        Assert.Equal(WelvalixLatchStage.Unlatched, WelvalixLatchStore.Instance.GetStage(Id));
        Assert.Null(Held.RefV);
        Assert.Equal("---.---% MATCH", Text("MatchText"));   // no golden left to match against

        Probe("open");
        await Until(() => Text("ActivityLabel") == "OPEN CIRCUIT", "probe lifted");
        Assert.Equal(2.5, Held.TestV!.Max(), 0.05);            // still the resistor

        Press<WelvalixAutoFreezePill>();
        Assert.False(WelvalixAutoFreezeStore.Instance.IsActive(Id));
        Assert.Null(Held.TestV);

        Probe("r:1000");
        Press<WelvalixAutoFreezePill>();
        await Until(() => Held.TestV != null, "frozen again");
        Press<WelvalixComparePill>();
        Assert.False(WelvalixAutoFreezeStore.Instance.IsActive(Id));
        Assert.Null(Held.TestV);                               // Compare starts without the frozen trace
    }
}
