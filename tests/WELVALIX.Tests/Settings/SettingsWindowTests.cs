// Settings from the top-right toolbar opens WelvalixSettingsWindow on the main window's session;
// it shows the current values, a change reaches settings/system_settings.json and the session's
// thresholds, and the stores it feeds (time zone, compact strip) take the change. The session's
// reload keeps its thresholds when the file is unreadable. The mini-scope cap is read back at the next start.
// The calibration window's report fails a 0 V point that was never read.
using System.Reflection;
using System.Runtime.Loader;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.App.Welvalix;
using WELVALIX.Core.Settings;
using WELVALIX.Instrument.Manager;
using Avalonia.Headless.XUnit;

namespace WELVALIX.Tests.Settings;

[Collection(TempRootCollection.Collection)]
public sealed class SettingsWindowTests
{
    /// <summary>
    /// The session keeps its manager in the private _manager field, so this reads it by reflection;
    /// renaming the field breaks these tests.
    /// </summary>
    private static WelvalixManager Manager(WelvalixSession session)
        => (WelvalixManager)typeof(WelvalixSession).GetField("_manager", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(session)!;

    /// <summary>
    /// Items are matched by Tag with Equals, so the boxed type matters: 3.0 matches a double tag,
    /// and 15 matches an int tag.
    /// </summary>
    private static void Select(ComboBox combo, object tag)
        => combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().Single(i => Equals(i.Tag, tag));

    [AvaloniaFact]
    public void ToolbarSettingsShowAndSaveValuesAndTheSessionReloadsItsThresholds()
    {
        // The settings file is seeded with a golden match of 2.0, so the combo has to show a value
        // that was loaded, not its default.
        using var root = new TempRoot(s => s.Welvalix.GoldenMatchPercent = 2.0);
        var main = root.OpenMainWindow();
        // The first top-right button is Settings.
        TempRoot.Click(TempRoot.TopRight(main)[0]);
        var win = Assert.IsType<WelvalixSettingsWindow>(Assert.Single(main.OwnedWindows));
        // The time zone and compact strip stores are singletons, so their values are saved here
        // and restored in finally.
        var timezone = WelvalixTimezoneStore.Instance.OffsetHours;
        var compact = WelvalixCompactStripStore.Instance.Compact;
        try
        {
            Assert.Equal(Path.Combine(root.Path, "settings"), win.FindControl<TextBlock>("SettingsPathText")!.Text);
            var golden = win.FindControl<ComboBox>("GoldenMatchPercentCombo")!;
            Assert.Equal(2.0, ((ComboBoxItem)golden.SelectedItem!).Tag);

            // A combo selection saves at once and reaches the session's manager, with no Save or
            // OK click needed.
            Select(golden, 3.0);
            Select(win.FindControl<ComboBox>("SettleCyclesCombo")!, 15);
            var saved = SystemSettings.Load(root.SettingsFile).Welvalix;
            Assert.Equal((3.0, 15), (saved.GoldenMatchPercent, saved.SettleCycles));
            var manager = Manager(main.WelvalixSession!);
            Assert.Equal((3.0, 15), (manager.GoldenMatchPercent, manager.SettleCycles));

            // The offset chosen always differs from the current one: 4 if it is already 3,
            // otherwise 3.
            Select(win.FindControl<ComboBox>("TimezoneCombo")!, timezone == 3 ? 4 : 3);
            Select(win.FindControl<ComboBox>("ActionStripCombo")!, !compact);
            saved = SystemSettings.Load(root.SettingsFile).Welvalix;
            Assert.Equal(timezone == 3 ? 4 : 3, WelvalixTimezoneStore.Instance.OffsetHours);
            Assert.Equal(WelvalixTimezoneStore.Instance.OffsetHours, saved.TimezoneOffsetHours);
            Assert.Equal((!compact, !compact), (WelvalixCompactStripStore.Instance.Compact, saved.CompactActionStrip));
            // Later saves keep the golden match value chosen earlier rather than overwriting it.
            Assert.Equal(3.0, saved.GoldenMatchPercent);
        }
        finally
        {
            WelvalixTimezoneStore.Instance.SetOffsetHours(timezone);
            WelvalixCompactStripStore.Instance.Set(compact);
            win.Close();
            main.Close();
        }
    }

    [Fact]
    public void ReloadKeepsTheThresholdsWhenTheFileIsUnreadable()
    {
        using var root = new TempRoot(s => s.Welvalix.GoldenMatchPercent = 2.5);
        // The marshal runs callbacks inline, so this test needs no UI dispatcher.
        using var session = new WelvalixSession(default, 0, root.Path, marshal: a => a());
        Assert.Equal(2.5, Manager(session).GoldenMatchPercent);

        // Truncated JSON makes the file unreadable; the reload has to keep 2.5 instead of falling
        // back to defaults.
        File.WriteAllText(root.SettingsFile, "{ \"welvalix\": ");
        session.ReloadWelvalixThresholds();
        Assert.Equal(2.5, Manager(session).GoldenMatchPercent);

        // A missing file also keeps the thresholds already loaded.
        File.Delete(root.SettingsFile);
        session.ReloadWelvalixThresholds();
        Assert.Equal(2.5, Manager(session).GoldenMatchPercent);
    }

    [AvaloniaFact]
    public void CalibrationReportPassesOnlyOnceTheZeroPointIsMeasured()
    {
        using var root = new TempRoot();
        using var session = new WelvalixSession(default, 0, root.Path, marshal: a => a());
        var win = new WelvalixCalibrateWindow(session);
        try
        {
            win.Show();
            win.FindControl<TextBox>("SerialEntry")!.Text = "SN1";
            // All TextBoxes are taken in logical-tree order, so Last picks the later of the two
            // boxes that share a watermark.
            var boxes = win.GetLogicalDescendants().OfType<TextBox>().ToList();
            // Each endpoint's verify box is the second one under its watermark.
            foreach (var (mark, volts) in new[] { ("meas +10 V", "10"), ("meas -10 V", "-10"), ("meas +1 V", "1"), ("meas -1 V", "-1") })
                boxes.Last(b => b.Watermark == mark).Text = volts;
            // Each call creates the report and reads the single *_report.md in settings/cal; since
            // it is called twice, the second report has to replace the first and not add a file.
            string Report()
            {
                // TextChanged, which records each reading, is posted to the dispatcher.
                Dispatcher.UIThread.RunJobs();
                TempRoot.Click(win.FindControl<Button>("CreateBtn")!);
                return File.ReadAllText(Directory.GetFiles(Path.Combine(root.Path, "settings", "cal"), "*_report.md").Single());
            }

            // Both ±10 V and ±1 V are filled in but 0 V is not, and that alone fails the report.
            Assert.Contains("**Result: FAIL**", Report());
            // A 0 V reading of 0.0004 is enough to turn the result to PASS.
            boxes.Single(b => b.Watermark == "meas 0 V").Text = "0.0004";
            Assert.Contains("**Result: PASS**", Report());
        }
        finally
        {
            win.Close();
        }
    }

    [Fact]
    public void MiniScopeCapSavedAs32IsReadBackAs32AtTheNextStart()
    {
        using var root = new TempRoot(s => s.Welvalix.MaxMiniScopes = 32);
        // A fresh copy of the app assembly, so the store's statics initialise as at a start.
        var app = new AssemblyLoadContext("next start", isCollectible: true)
            .LoadFromAssemblyPath(typeof(WelvalixMiniScopePrefStore).Assembly.Location);
        // The store type in the new load context is not the test's own type, so Instance and
        // MaxCells are reached through reflection.
        var store = app.GetType(typeof(WelvalixMiniScopePrefStore).FullName!)!.GetProperty("Instance")!.GetValue(null)!;
        // A fresh load of the store reads the saved cap of 32 as it is.
        Assert.Equal(32, store.GetType().GetProperty("MaxCells")!.GetValue(store));
    }
}
