// Testing a UUT through the app layer. Auto test and Previous Pin on the instrument stand-in with the
// pills joined as the app joins them (signature generator, mode pill with its coordinator, failed
// tests): a 1 µF pin passes at its golden's 1 kHz while auto-frequency is on, also when the drive was
// moved elsewhere after the pin playback's last send, a different part fails
// and is listed, Previous Pin steps back and retests; the verdicts reach the .uut on disk. Failed tests, amend and history
// on a UUT with recorded results: a failed row selects its pin in the test tree, an amend through the
// coordinator records the amendment and the pin is retested, the scope's history arrows step back;
// leaving Manual Test is applied at once (only the amend's capture defers a mode change).
using System.Collections.Concurrent;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Protocol;
using WELVALIX.Instrument.TestPlan;
using WELVALIX.Tests.Instrument;

namespace WELVALIX.Tests.Testing;

[Collection(StandIn.Collection)]
public sealed class UutTestingTests : IDisposable
{
    /// <summary>An instrument id of its own, so no other window's pills share these stores.</summary>
    const string Id = "uut-testing";
    readonly string _root = Directory.CreateTempSubdirectory("welvalix-uut-").FullName;
    readonly string _probe;
    readonly string _uutPath;

    public UutTestingTests()
    {
        _probe = Path.Combine(_root, "probe.txt");
        _uutPath = Path.Combine(_root, "board_SN1.uut");
        File.WriteAllText(_probe, "open\n");
    }

    public void Dispose()
    {
        WelvalixWorkspaceModeStore.Instance.Set(Id, WelvalixWorkspaceMode.Edit);
        WelvalixUutStore.Instance.Set(Id, null, "");
        WelvalixPlanStore.Instance.Set(Id, null, "");
        WelvalixPinSelectionStore.Instance.Set(Id, null!);
        StandIn.unsetenv("WELVALIX_STUB_DUT_FILE");
        Directory.Delete(_root, true);
    }

    /// <summary>Open Test as the file service does it: the UUT, its plan as the active plan, Auto Test.</summary>
    WelvalixUutFile OpenUut(WelvalixPlanFile plan, Action<WelvalixUutFile>? results = null)
    {
        var uut = WelvalixUutLifecycle.CreateFrom(plan, Path.Combine(_root, "board.ept"), "SN1", "t0", "op");
        results?.Invoke(uut);
        WelvalixUutJson.Save(uut, _uutPath);
        WelvalixUutStore.Instance.Set(Id, uut, _uutPath);
        WelvalixPlanStore.Instance.Set(Id, uut.Plan, _uutPath);
        WelvalixWorkspaceModeStore.Instance.Set(Id, WelvalixWorkspaceMode.AutoTest);
        return uut;
    }

    static WelvalixPlanSignature Golden(SignatureCapture f) => new()
    {
        V = f.Voltages, I = f.Currents, TestVoltageV = (int)f.TestVoltage / 1000.0,
        ResistanceOhms = (int)f.Resistance, FrequencyHz = (int)f.Frequency, CapturedAt = "t",
    };

    static async Task Until(Func<bool> done, string what)
    {
        for (int t = 0; t < 400 && !done(); t++) await Task.Delay(50);
        Assert.True(done(), what);
    }

    [AvaloniaFact]
    public async Task Auto_test_on_the_stand_in_passes_a_capacitor_at_its_goldens_frequency_lists_a_different_part_and_steps_back()
    {
        StandIn.setenv("WELVALIX_STUB_DUT_FILE", _probe, 1);
        using var session = new WelvalixSession(WelvalixVariantTag.WELVALIX100, settingsDir: _root);
        var frames = new ConcurrentQueue<SignatureCapture>();
        session.MeasurementReceived += frames.Enqueue;
        session.ConnectClicked();
        await Until(() => session.IsConnected && frames.Count > 0, "connected");
        await Task.Delay(2500);                               // the stream-start writes settle
        session.SetFrequency(1000);
        async Task<SignatureCapture> FrameOn(string part)
        {
            File.WriteAllText(_probe, part + "\n");
            await Task.Delay(600);
            frames.Clear();
            await Until(() => frames.Count(f => f.Frequency == WelvalixTestFrequency.Hz1000) >= 3, part);
            return frames.Last();
        }
        var plan = new WelvalixPlanFile
        {
            PlanId = "P1", PlanName = "Board", Components = { new() { Uid = "U1", Name = "U1" } },
            Pins = { Plans.Pin("A", "U1", 1, Golden(await FrameOn("c:1e-6"))), Plans.Pin("B", "U1", 2, Golden(await FrameOn("r:1000"))) },
        };
        File.WriteAllText(_probe, "open\n");

        var failed = new WelvalixBadTestTreePill(Id);
        var window = new Window { Content = new StackPanel { Children =
            { new WelvalixSignatureGenPill(Id, session), new WelvalixModeAuthorPill(Id, session), failed } } };
        window.Show();                                        // auto-frequency engages, as in the app
        var uut = OpenUut(plan);
        WelvalixPlanPin Pin(string uid) => uut.Plan.Pins.Single(p => p.Uid == uid);
        async Task Touch(string part, string pin)
        {
            int before = WelvalixUutHistory.For(uut, pin).Count;
            File.WriteAllText(_probe, part + "\n");
            await Until(() => WelvalixUutHistory.For(uut, pin).Count > before, $"{pin} on {part}");
            File.WriteAllText(_probe, "open\n");
            await Task.Delay(1500);                           // the probe lifts: the run moves on
        }
        try
        {
            await Task.Delay(1500);                           // the run starts with the probe lifted
            session.SetFrequency(100);                        // moved elsewhere, as a capture hunt does
            await Task.Delay(300);
            WelvalixPinSelectionStore.Instance.Set(Id, "A");  // A clicked: tuned back to its golden
            await Touch("c:1e-6", "A");
            await Touch("c:1e-6", "B");
            var listed = ((WelvalixBadTestTreeView)failed.Content!).RowLabels().ToList();
            Assert.True(WelvalixPrevPinStore.Instance.IsEnabled(Id));
            WelvalixPrevPinStore.Instance.RequestStepBack(Id);
            Assert.Equal("B", WelvalixPinSelectionStore.Instance.Get(Id));
            await Touch("r:1000", "B");

            Assert.Equal(WelvalixPlanPinStatus.Good, Pin("A").Status);
            Assert.Equal(1000, Pin("A").LastDutSignature!.FrequencyHz);
            Assert.Equal(new[] { "2. B" }, listed);
            Assert.Empty(((WelvalixBadTestTreeView)failed.Content!).RowLabels());
            var saved = WelvalixUutJson.Load(_uutPath)!;
            Assert.Equal(new[] { "good" }, saved.Tests["A"].Select(t => t.Verdict).Distinct());
            Assert.Equal(new[] { "bad", "good" }, saved.Tests["B"].Select(t => t.Verdict).Distinct());
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void Failed_row_selects_its_pin_an_amended_golden_is_recorded_and_the_scope_steps_through_its_history()
    {
        var uut = OpenUut(Plans.Sample(), u =>
        {
            WelvalixUutLifecycle.RecordTest(u, "B", "good", 0, Plans.Golden(Curves.Resistor()), "2025-01-01T10:00:00Z", "op");
            WelvalixUutLifecycle.RecordTest(u, "B", "bad", 20, Plans.Golden(Curves.Short()), "2025-01-02T10:00:00Z", "op");
        });
        using var session = new WelvalixSession(WelvalixVariantTag.WELVALIX100, settingsDir: _root);
        var failed = new WelvalixBadTestTreePill(Id);
        var tree = new WelvalixTestTreePill(Id);
        var scope = new WelvalixViScopePill(Id, session);
        var window = new Window { Content = new StackPanel { Children = { failed, tree, scope } } };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        try
        {
            // E3: a click on the failed row selects the pin, the test tree follows.
            var failedTree = ((WelvalixBadTestTreeView)failed.Content!).FindControl<TreeView>("FailedTestTree")!;
            failedTree.SelectedItem = ((TreeViewItem)failedTree.Items[0]!).Items[0];
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("B", WelvalixPinSelectionStore.Instance.Get(Id));
            var testTree = ((WelvalixTestTreeView)tree.Content!).FindControl<TreeView>("TestPointTree")!;
            Assert.Equal("B", (testTree.SelectedItem as TreeViewItem)?.Tag);

            // E5: the history strip starts on the last result and its arrow steps back one.
            var view = (WelvalixScopeView)scope.Content!;
            var label = view.FindControl<TextBlock>("HistLabel")!;
            Assert.StartsWith("2/2", label.Text);
            view.FindControl<Button>("HistPrevBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.StartsWith("1/2", label.Text);
            Assert.EndsWith("GOOD", label.Text);
            // Basic hides the pin's history; leaving Basic shows it again.
            WelvalixWorkspaceModeStore.Instance.Set(Id, WelvalixWorkspaceMode.Basic);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("", label.Text);
            WelvalixWorkspaceModeStore.Instance.Set(Id, WelvalixWorkspaceMode.AutoTest);
            Dispatcher.UIThread.RunJobs();
            Assert.StartsWith("2/2", label.Text);

            // E4: amend B's golden for this UUT, the coordinator captures the short, then re-arms the
            // Auto Test, which retests B against its new golden.
            var coord = new WelvalixAutoTestCoordinator(Id, () => (3, 1.5, 0, 0.3, 0.5, false, 0.15, false, 99.8, 98.5, 8));
            coord.StartTest();
            var oldGolden = uut.Plan.Pins.Single(p => p.Uid == "B").GoldenSignature;
            coord.StartAmendGolden("B", "short fitted by design");
            void Touch((double[] V, double[] I) curve)
            {
                coord.OnMeasurement(new SignatureCapture { Voltages = Curves.Open().V, Currents = Curves.Open().I, Activity = "OpenCircuit" });
                for (int k = 1; k <= 5; k++)
                {
                    var f = Curves.Frame(curve);
                    (f.Activity, f.StableCount) = ("Stable", k);
                    coord.OnMeasurement(f);
                }
                coord.OnMeasurement(new SignatureCapture { Voltages = Curves.Open().V, Currents = Curves.Open().I, Activity = "OpenCircuit" });
            }
            Touch(Curves.Short());
            Assert.Equal(WelvalixAutoMode.Test, coord.Mode);
            Assert.Equal("B", coord.CursorPinUid);
            Touch(Curves.Short());

            var pin = uut.Plan.Pins.Single(p => p.Uid == "B");
            Assert.Same(oldGolden, Assert.Single(pin.History));
            var saved = WelvalixUutJson.Load(_uutPath)!;
            var amendment = Assert.Single(saved.Amendments);
            Assert.Equal(("B", "short fitted by design"), (amendment.PinUid, amendment.Note));
            Assert.Equal(new[] { "good", "bad", "good" }, saved.Tests["B"].Select(t => t.Verdict));
            Dispatcher.UIThread.RunJobs();
            Assert.Empty(((WelvalixBadTestTreeView)failed.Content!).RowLabels());
            coord.Stop();
        }
        finally { window.Close(); }
    }

    [Fact]
    public void Only_the_amend_capture_defers_a_mode_change()
    {
        Assert.True(WelvalixRibbonPolicy.RearmOnApply(WelvalixAutoMode.ManualTest));     // Manual Test -> Auto Test
        Assert.False(WelvalixRibbonPolicy.RearmOnApply(WelvalixAutoMode.ManualCapture));
    }
}
