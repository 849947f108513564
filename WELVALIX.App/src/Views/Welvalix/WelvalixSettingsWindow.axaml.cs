/*
 * Code-behind for the instrument's settings window. The constructor fills each preference combo
 * box from a store's option list, selects the store's current value, and only then attaches a
 * SelectionChanged handler that writes the user's choice back to that store. A one-second
 * DispatcherTimer refreshes the clock text until the window closes. The static Populate helpers
 * share one pattern for int, bool, percent and ohm values, and SaveAndReload copies the
 * capture-timing section into the setup file before asking the session to reload. Two button
 * handlers open the colours and calibration dialogs as children of this window.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.App.Welvalix;
using WELVALIX.Core;
using WELVALIX.Core.UI.Welvalix;

namespace WELVALIX.App.Views.Welvalix
{
    public partial class WelvalixSettingsWindow : Window
    {
        private readonly WELVALIX.App.Welvalix.WelvalixSession _session;
        private readonly DispatcherTimer _clockTimer;

        // The default System (recall) setup file and its capture-timing
        // section.
        private WELVALIX.Core.Settings.SystemSettings _captureSettings;
        private string _captureSettingsPath;

        /// <summary>
        /// Chains to the session constructor with a null session, so a window built this way takes
        /// the message branch in OnOpenCalibrate.
        /// </summary>
        public WelvalixSettingsWindow() : this(null)
        {
        }

        /// <summary>
        /// The session is passed in so the calibration wizard inside this
        /// page can command the instrument; it may be null (for example
        /// in a designer), in which case the Calibrate handler surfaces a
        /// plain message instead of failing.
        /// </summary>
        public WelvalixSettingsWindow(WELVALIX.App.Welvalix.WelvalixSession session)
        {
            _session = session;
            // Must run before any named control such as AppVersionText is touched, because those
            // fields are only set once the markup is loaded.
            InitializeComponent();

            AppVersionText.Text = WELVALIX.Core.AppVersion.Branded;

            // Both paths are read from the app's own root folder, falling
            // back to the base directory when no root is found.
            string welvalixRoot = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory)
                              ?? AppContext.BaseDirectory;
            // Both paths are shown as text only; nothing here reads or creates the folder or the
            // file.
            SettingsPathText.Text = System.IO.Path.Combine(welvalixRoot, "settings");
            ColoursPathText.Text = System.IO.Path.Combine(welvalixRoot, "settings", "colours.json");

            // Each item keeps its mode in Tag, so the handler below reads the mode from Tag rather
            // than from the displayed text.
            MiniScopeCountCombo.Items.Add(new ComboBoxItem { Content = "Previous + Next", Tag = WelvalixMiniScopeMode.PreviousNext });
            MiniScopeCountCombo.Items.Add(new ComboBoxItem { Content = "Dynamic (per component)", Tag = WelvalixMiniScopeMode.Dynamic });
            // Any mode other than PreviousNext, not only Dynamic, maps to index 1. For example, a
            // stored PreviousNext gives index 0 and everything else gives 1.
            MiniScopeCountCombo.SelectedIndex = WelvalixMiniScopePrefStore.Instance.Mode != WelvalixMiniScopeMode.PreviousNext ? 1 : 0;
            // The handler is attached after the initial selection, so filling in the window does
            // not write the current mode back to the store.
            MiniScopeCountCombo.SelectionChanged += (_, _) =>
            {
                if (MiniScopeCountCombo.SelectedItem is ComboBoxItem cb && cb.Tag is WelvalixMiniScopeMode mode)
                {
                    WelvalixMiniScopePrefStore.Instance.SetMode(mode);
                }
            };

            // These items are raw ints rather than ComboBoxItems, which is why the handler below
            // tests SelectedItem for int instead of reading a Tag.
            foreach (var maxOption in WelvalixMiniScopePrefStore.MaxOptions)
            {
                MiniScopeMaxCombo.Items.Add(maxOption);
            }
            MiniScopeMaxCombo.SelectedItem = WelvalixMiniScopePrefStore.Instance.MaxCells;
            MiniScopeMaxCombo.SelectionChanged += (_, _) =>
            {
                if (MiniScopeMaxCombo.SelectedItem is int v)
                {
                    WelvalixMiniScopePrefStore.Instance.SetMaxCells(v);
                }
            };

            foreach (var gain in WelvalixAutoFreqPrefStore.GainOptions)
            {
                AutoFreqGainCombo.Items.Add(new ComboBoxItem { Content = $"{gain}%", Tag = gain });
            }
            // The stored gain is matched by Tag. If it is not among GainOptions, no item is
            // selected and the store is not touched until the user picks one.
            foreach (var item in AutoFreqGainCombo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is int gv && gv == WelvalixAutoFreqPrefStore.Instance.GainPercent)
                {
                    AutoFreqGainCombo.SelectedItem = ci;
                }
            }
            AutoFreqGainCombo.SelectionChanged += (_, _) =>
            {
                if (AutoFreqGainCombo.SelectedItem is ComboBoxItem cb && cb.Tag is int sel)
                {
                    WelvalixAutoFreqPrefStore.Instance.SetGainPercent(sel);
                }
            };

            // Strip width follows the same pattern as the gain combo: the Tag holds the integer
            // percent, and the display adds a "%" suffix.
            foreach (var strip in WelvalixSequenceSortPrefStore.StripOptions)
            {
                SortStripWidthCombo.Items.Add(new ComboBoxItem { Content = $"{strip}%", Tag = strip });
            }
            foreach (var item in SortStripWidthCombo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is int sv && sv == WelvalixSequenceSortPrefStore.Instance.StripPercent)
                {
                    SortStripWidthCombo.SelectedItem = ci;
                }
            }
            SortStripWidthCombo.SelectionChanged += (_, _) =>
            {
                if (SortStripWidthCombo.SelectedItem is ComboBoxItem cb && cb.Tag is int sel)
                {
                    WelvalixSequenceSortPrefStore.Instance.SetStripPercent(sel);
                }
            };

            foreach (var offset in WelvalixTimezoneStore.OffsetOptions)
            {
                // Zero is shown as "UTC", and positive offsets get an explicit plus sign. Negative
                // values get no prefix because the int already formats with its minus sign, so 5
                // gives "UTC+5" and -3 gives "UTC-3".
                string label = offset != 0
                    ? $"UTC{(offset <= 0 ? "" : "+")}{offset}"
                    : "UTC";
                TimezoneCombo.Items.Add(new ComboBoxItem { Content = label, Tag = offset });
            }
            foreach (var item in TimezoneCombo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is int ov && ov == WelvalixTimezoneStore.Instance.OffsetHours)
                {
                    TimezoneCombo.SelectedItem = ci;
                }
            }
            TimezoneCombo.SelectionChanged += (_, _) =>
            {
                if (TimezoneCombo.SelectedItem is ComboBoxItem cb && cb.Tag is int sel)
                {
                    WelvalixTimezoneStore.Instance.SetOffsetHours(sel);
                    // Refreshes the clock at once, so the new offset shows without waiting up to a
                    // second for the next tick.
                    UpdateLocalTime();
                }
            };

            WireCaptureTiming();
            UpdateLocalTime();

            // DispatcherTimer ticks on the UI thread, so UpdateLocalTime can set LocalTimeText
            // directly without marshalling.
            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, _) => UpdateLocalTime();
            _clockTimer.Start();

            // Stopping the timer on close keeps it from ticking against a window that is no longer
            // shown.
            Closed += (_, _) =>
            {
                _clockTimer.Stop();
                // Persist the per-component mini-scope counts so the
                // learned best/max frames survive a restart. One small
                // write per settings-session close (not per capture),
                // so the flash-friendliness rule holds.
                WelvalixMiniScopePerCellStore.Instance.FlushIfDirty();
            };
        }

        /// <summary>
        /// Writes the (since now possibly edited) capture-timing copy
        /// back to the default setup file and asks the session to
        /// reload its thresholds.
        /// </summary>
        private void SaveAndReload()
        {
            try
            {
                // The write is skipped when either the settings copy or its path is null. The
                // session reload below still runs in that case, and also when the update throws.
                if (_captureSettings != null && _captureSettingsPath != null)
                {
                    // The lambda copies only the capture-timing fields into the instance that
                    // SettingsMutator.Update passes in, so other sections of that instance are
                    // left as they are.
                    WELVALIX.Core.Settings.SettingsMutator.Update(_captureSettingsPath, s =>
                    {
                        CopyCaptureTiming(_captureSettings, s);
                    });
                }
            }
            catch (Exception ex)
            {
                // Never let a failed save of the capture-timing section
                // break the open view.
                _ = WelvalixUutPromptWindow.ShowMessageAsync(this, "Settings not saved",
                    "The capture-timing settings could not be written to the setup file: " + ex.Message,
                    "OK");
            }
            // The null-conditional call makes this a no-op when the window was opened without a
            // session.
            _session?.ReloadWelvalixThresholds();
        }

        /// <summary>Copies the capture-timing section between two
        /// SystemSettings instances.
        /// </summary>
        private static void CopyCaptureTiming(WELVALIX.Core.Settings.SystemSettings src, WELVALIX.Core.Settings.SystemSettings dst)
        {
            // Each assignment copies one field of the Welvalix section from src to dst. Nothing outside
            // the Welvalix section is touched, src is never modified, and the order of the assignments
            // does not matter.
            dst.Welvalix.SettleCycles = src.Welvalix.SettleCycles;
            dst.Welvalix.StablePercent = src.Welvalix.StablePercent;
            dst.Welvalix.OpenCircuitPercent = src.Welvalix.OpenCircuitPercent;
            dst.Welvalix.GoldenMatchPercent = src.Welvalix.GoldenMatchPercent;
            dst.Welvalix.CaptureHoldCycles = src.Welvalix.CaptureHoldCycles;
            dst.Welvalix.CaptureStablePercent = src.Welvalix.CaptureStablePercent;
            dst.Welvalix.HuntFrequencyOnCapture = src.Welvalix.HuntFrequencyOnCapture;
            dst.Welvalix.ContinuousCapture = src.Welvalix.ContinuousCapture;
            dst.Welvalix.SkipShortsOhms = src.Welvalix.SkipShortsOhms;
            dst.Welvalix.RecaptureMatchPercent = src.Welvalix.RecaptureMatchPercent;
            dst.Welvalix.RecaptureFloorPercent = src.Welvalix.RecaptureFloorPercent;
            dst.Welvalix.RecaptureCycles = src.Welvalix.RecaptureCycles;
            dst.Welvalix.SoundsEnabled = src.Welvalix.SoundsEnabled;
            dst.Welvalix.CompactActionStrip = src.Welvalix.CompactActionStrip;
            dst.Welvalix.SaveCompareSnapshots = src.Welvalix.SaveCompareSnapshots;
            dst.Welvalix.ShowRecentCompares = src.Welvalix.ShowRecentCompares;
        }

        /// <summary>Populates an integer ComboBox from a candidate
        /// list, always including the current value, and selects it.
        /// onSet is invoked on each selection change.
        /// </summary>
        private static void PopulateIntCombo(ComboBox combo, int[] options, int current, Action<int> onSet)
        {
            // ToList makes a working copy, so adding the current value never changes the caller's
            // options array.
            var opts = options.ToList();
            // Keeps an out-of-list current value selectable. For example, options {2, 4, 8} with
            // current 5 become {2, 4, 5, 8}, and 5 is selected.
            if (!opts.Contains(current))
            {
                opts.Add(current);
                opts.Sort();
            }
            foreach (var o in opts)
            {
                combo.Items.Add(new ComboBoxItem { Content = o.ToString(), Tag = o });
            }
            // Every matching item is assigned in turn, so if options contain duplicates, the last
            // match ends up selected.
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is int iv && iv == current)
                {
                    combo.SelectedItem = ci;
                }
            }
            // The handler is attached after the initial selection, so populating the combo does
            // not call onSet with the unchanged current value.
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem cb && cb.Tag is int sel)
                {
                    onSet(sel);
                }
            };
        }

        /// <summary>Populates an On/Off ComboBox bound to a bool
        /// property. onSet is invoked on each selection change.
        /// </summary>
        private static void PopulateOnOffCombo(ComboBox combo, bool current, Action<bool> onSet)
        {
            // The two items are fixed, so a bool current value always finds exactly one match in
            // the loop below.
            combo.Items.Add(new ComboBoxItem { Content = "On", Tag = true });
            combo.Items.Add(new ComboBoxItem { Content = "Off", Tag = false });
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is bool bv && bv == current)
                {
                    combo.SelectedItem = ci;
                }
            }
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem cb && cb.Tag is bool sel)
                {
                    onSet(sel);
                }
            };
        }

        /// <summary>Populates a percent ComboBox with two decimals shown
        /// and selects the current value. onSet is invoked on each
        /// selection change.
        /// </summary>
        private static void PopulatePercentCombo(ComboBox combo, double[] options, double current, Action<double> onSet)
        {
            var opts = options.ToList();
            // Doubles are compared with a 1e-9 tolerance rather than ==, so a value such as 0.1 +
            // 0.2 still matches an option of 0.3 and no near-duplicate item is added.
            if (!opts.Any(o => Math.Abs(o - current) < 1e-9))
            {
                opts.Add(current);
                opts.Sort();
            }
            foreach (var o in opts)
            {
                // Only the label is rounded to two decimals; the Tag keeps the exact double, so
                // onSet receives the unrounded option value. For example, 12.5 is shown as
                // "12.50%".
                combo.Items.Add(new ComboBoxItem { Content = $"{o:0.00}%", Tag = o });
            }
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is double dv && Math.Abs(dv - current) < 1e-9)
                {
                    combo.SelectedItem = ci;
                }
            }
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem cb && cb.Tag is double sel)
                {
                    onSet(sel);
                }
            };
        }

        /// <summary>Populates an Ohms ComboBox (ignore-below threshold)
        /// and selects the current value.
        /// </summary>
        private static void PopulateOhmsCombo(ComboBox combo, double[] options, double current, Action<double> onSet)
        {
            var opts = options.ToList();
            if (!opts.Any(o => Math.Abs(o - current) < 1e-9))
            {
                opts.Add(current);
                opts.Sort();
            }
            foreach (var o in opts)
            {
                // Shown with one decimal and an "ohm" suffix, so 0.5 is shown as "0.5 ohm". The
                // Tag keeps the exact value.
                combo.Items.Add(new ComboBoxItem { Content = $"{o:0.0} ohm", Tag = o });
            }
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is double dv && Math.Abs(dv - current) < 1e-9)
                {
                    combo.SelectedItem = ci;
                }
            }
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem cb && cb.Tag is double sel)
                {
                    onSet(sel);
                }
            };
        }

        /// <summary>Populates a percent ComboBox with one decimal shown
        /// for the recapture-verify thresholds (finer than the
        /// capture-timing combos' two-decimal display).
        /// </summary>
        private static void PopulateMatchPercentCombo(ComboBox combo, double[] options, double current, Action<double> onSet)
        {
            var opts = options.ToList();
            if (!opts.Any(o => Math.Abs(o - current) < 1e-9))
            {
                opts.Add(current);
                opts.Sort();
            }
            foreach (var o in opts)
            {
                // The label rounds to one decimal while the Tag keeps the full value. For example,
                // 97.26 is shown as "97.3%" but onSet receives 97.26.
                combo.Items.Add(new ComboBoxItem { Content = $"{o:0.0}%", Tag = o });
            }
            foreach (var item in combo.Items)
            {
                if (item is ComboBoxItem ci && ci.Tag is double dv && Math.Abs(dv - current) < 1e-9)
                {
                    combo.SelectedItem = ci;
                }
            }
            combo.SelectionChanged += (_, _) =>
            {
                if (combo.SelectedItem is ComboBoxItem cb && cb.Tag is double sel)
                {
                    onSet(sel);
                }
            };
        }

        private void UpdateLocalTime()
        {
            // UtcNow is read once, so the local time and the UTC time shown come from the same
            // instant.
            var utc = DateTime.UtcNow;
            // The store's ToLocal applies the offset chosen in this window's timezone combo, not
            // the machine's own timezone.
            var local = WelvalixTimezoneStore.Instance.ToLocal(utc);
            // Produces text such as "2000-01-01  13:05:09   (UTC 11:05:09)" for a +2 offset.
            LocalTimeText.Text = $"{local:yyyy-MM-dd  HH:mm:ss}   (UTC {utc:HH:mm:ss})";
        }

        private void OnOpenColours(object sender, RoutedEventArgs e)
        {
            // Opens the colours editor as a separate dialog owned by this
            // window, backed by the session-wide App.ColourStore.
            var dlg = new ColoursWindow(App.ColourStore);
            // The task that ShowDialog returns is not awaited, so this handler returns while the
            // dialog is still open.
            dlg.ShowDialog(this);
        }

        private async void OnOpenCalibrate(object sender, RoutedEventArgs e)
        {
            // Without a live session the calibration window cannot be built, so the user gets an
            // explanatory message instead.
            if (_session == null)
            {
                await WelvalixUutPromptWindow.ShowMessageAsync(this, "Calibration unavailable",
                    "The calibration window needs the live instrument session, which this Settings page was opened without. Reopen Settings from the main window.",
                    "OK");
                return;
            }
            var dlg = new WelvalixCalibrateWindow(_session);
            // Awaiting the dialog keeps this handler suspended until the calibration window
            // closes. The window passed as owner stays blocked while the dialog is open.
            await dlg.ShowDialog(this);
        }

    }
}
