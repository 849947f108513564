/*
 * Joins the code-built settings layout (BuildLayout) to the rest of the window: InitializeComponent
 * builds it and binds the named controls the constructor fills, CreateDescWidthResource sizes the
 * description column, and WireCaptureTiming loads the settings file and fills the capture-timing,
 * sounds and layout combos, hooking each to its value handler in WelvalixSettingsWindow.Handlers.cs.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace WELVALIX.App.Views.Welvalix
{
    public partial class WelvalixSettingsWindow : Window
    {
        /// <summary>
        /// These start as null! and are only set in InitializeComponent, so any code that touches
        /// them before that call reads null.
        /// </summary>
        private ComboBox MiniScopeCountCombo = null!, MiniScopeMaxCombo = null!, AutoFreqGainCombo = null!,
            SortStripWidthCombo = null!, TimezoneCombo = null!, ActionStripCombo = null!, RecentComparesCombo = null!;
        private TextBlock LocalTimeText = null!, AppVersionText = null!, SettingsPathText = null!, ColoursPathText = null!;

        /// <summary>
        /// BuildLayout has to run first, because Named finds controls by name among what it built.
        /// Each nameof makes the field name the lookup key, so renaming a field without renaming
        /// its control in BuildLayout leaves that field null.
        /// </summary>
        private void InitializeComponent()
        {
            BuildLayout();
            MiniScopeCountCombo = Named<ComboBox>(nameof(MiniScopeCountCombo));
            MiniScopeMaxCombo = Named<ComboBox>(nameof(MiniScopeMaxCombo));
            AutoFreqGainCombo = Named<ComboBox>(nameof(AutoFreqGainCombo));
            SortStripWidthCombo = Named<ComboBox>(nameof(SortStripWidthCombo));
            TimezoneCombo = Named<ComboBox>(nameof(TimezoneCombo));
            ActionStripCombo = Named<ComboBox>(nameof(ActionStripCombo));
            RecentComparesCombo = Named<ComboBox>(nameof(RecentComparesCombo));
            LocalTimeText = Named<TextBlock>(nameof(LocalTimeText));
            AppVersionText = Named<TextBlock>(nameof(AppVersionText));
            SettingsPathText = Named<TextBlock>(nameof(SettingsPathText));
            ColoursPathText = Named<TextBlock>(nameof(ColoursPathText));
        }

        /// <summary>
        /// FindControl returns null when no control has the name; the ! only silences the compiler,
        /// so a missing control shows up later as a null reference where it is used.
        /// </summary>
        private T Named<T>(string name) where T : Control => this.FindControl<T>(name)!;

        /// <summary>Description max width: the scroller's width less the label (160) and combo (200)
        /// columns, the description margin and the scroll bar.</summary>
        private static IValueConverter CreateDescWidthResource()
            => new FuncValueConverter<double, double>(w => Math.Max(160.0, w - 160.0 - 200.0 - 12.0 - 24.0));

        private void WireCaptureTiming()
        {
            // The root is resolved the same way as in the constructor, falling back to the base
            // directory when no root is found.
            string root = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
            _captureSettingsPath = System.IO.Path.Combine(root, "settings", "system_settings.json");
            // A missing file gives a default SystemSettings. Nothing is written here; writing
            // happens only in SaveAndReload.
            _captureSettings = System.IO.File.Exists(_captureSettingsPath)
                ? WELVALIX.Core.Settings.SystemSettings.Load(_captureSettingsPath)
                : new WELVALIX.Core.Settings.SystemSettings();
            // The combos below take their initial selection from this section of _captureSettings.
            var w = _captureSettings.Welvalix;

            // An out-of-list current value is added in order. For example, a stored SettleCycles
            // of 12 gives 3, 5, 8, 10, 12, 15, 20, 30, with 12 selected.
            PopulateIntCombo(Named<ComboBox>("SettleCyclesCombo"), [3, 5, 8, 10, 15, 20, 30], w.SettleCycles, OnSettleCyclesChanged);
            // These show two decimals, so 0.25 is shown as "0.25%".
            PopulatePercentCombo(Named<ComboBox>("StablePercentCombo"), [0.25, 0.5, 0.75, 1.0, 1.5, 2.0], w.StablePercent, OnStablePercentChanged);
            PopulatePercentCombo(Named<ComboBox>("OpenCircuitPercentCombo"), [0.25, 0.5, 1.0, 2.0], w.OpenCircuitPercent, OnOpenCircuitPercentChanged);
            PopulatePercentCombo(Named<ComboBox>("GoldenMatchPercentCombo"), [0.5, 1.0, 1.5, 2.0, 3.0, 5.0], w.GoldenMatchPercent, OnGoldenMatchPercentChanged);
            PopulateIntCombo(Named<ComboBox>("CaptureHoldCyclesCombo"), [0, 4, 8, 12, 16], w.CaptureHoldCycles, OnCaptureHoldChanged);
            PopulatePercentCombo(Named<ComboBox>("CaptureStablePercentCombo"), [0.1, 0.2, 0.3, 0.5], w.CaptureStablePercent, OnCaptureStablePercentChanged);
            PopulateOnOffCombo(Named<ComboBox>("HuntFrequencyCombo"), w.HuntFrequencyOnCapture, OnHuntFrequencyChanged);
            PopulateOnOffCombo(Named<ComboBox>("ContinuousCaptureCombo"), w.ContinuousCapture, OnContinuousCaptureChanged);
            PopulateOhmsCombo(Named<ComboBox>("SkipShortsOhmsCombo"), [0.5, 1.0, 2.0, 5.0], w.SkipShortsOhms, OnSkipShortsOhmsChanged);
            // These show one decimal, so 99.5 is shown as "99.5%".
            PopulateMatchPercentCombo(Named<ComboBox>("RecaptureMatchCombo"), [99.0, 99.5, 99.8, 99.9], w.RecaptureMatchPercent, OnRecaptureMatchChanged);
            PopulateMatchPercentCombo(Named<ComboBox>("RecaptureFloorCombo"), [97.0, 98.0, 98.5, 99.0], w.RecaptureFloorPercent, OnRecaptureFloorChanged);
            PopulateIntCombo(Named<ComboBox>("RecaptureCyclesCombo"), [4, 8, 12, 16], w.RecaptureCycles, OnRecaptureCyclesChanged);
            PopulateOnOffCombo(Named<ComboBox>("SaveCompareSnapshotsCombo"), w.SaveCompareSnapshots, OnSaveCompareSnapshotsChanged);
            PopulateOnOffCombo(Named<ComboBox>("SoundsCombo"), w.SoundsEnabled, OnSoundsChanged);
            // The true choice comes first. A true CompactActionStrip selects "Compact", and a true
            // ShowRecentCompares selects "Shown".
            PopulateChoice(ActionStripCombo, "Compact", "Full", w.CompactActionStrip, OnActionStripChanged);
            PopulateChoice(RecentComparesCombo, "Shown", "Hidden", w.ShowRecentCompares, OnRecentComparesChanged);
        }

        /// <summary>Two named choices tagged true / false; the handler is hooked after the current one is selected.</summary>
        private static void PopulateChoice(ComboBox combo, string whenTrue, string whenFalse, bool current,
            EventHandler<SelectionChangedEventArgs> onChanged)
        {
            combo.Items.Add(new ComboBoxItem { Content = whenTrue, Tag = true });
            combo.Items.Add(new ComboBoxItem { Content = whenFalse, Tag = false });
            // Setting the index before the handler is hooked keeps the initial selection from
            // calling onChanged.
            combo.SelectedIndex = current ? 0 : 1;
            combo.SelectionChanged += onChanged;
        }
    }
}
