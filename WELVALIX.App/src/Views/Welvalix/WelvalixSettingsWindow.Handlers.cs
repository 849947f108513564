/*
 * Connects the settings dialog's controls to saved preferences. Combo-box handlers pattern-match
 * the selected item, or its Tag, and pass the value to a singleton preference store only when the
 * type matches, so an empty selection or a wrongly typed Tag is ignored. The typed value handlers
 * write into the shared `_captureSettings.Welvalix` object and then call `SaveAndReload`, so every
 * change is saved right away. Some choices go to two places: the capture settings plus a separate
 * store or the sound player. A clock timer keeps the local-time display current and is stopped
 * when the window closes.
 */
using System;
using Avalonia.Controls;
using WELVALIX.Core.UI.Welvalix;

namespace WELVALIX.App.Views.Welvalix
{
    public partial class WelvalixSettingsWindow : Window
    {
        private void OnMiniScopeCountChanged(object sender, SelectionChangedEventArgs e)
        {
            // If nothing is selected, or the Tag is not an `WelvalixMiniScopeMode`, the match fails and
            // the stored mode stays as it was.
            if (MiniScopeCountCombo.SelectedItem is ComboBoxItem item && item.Tag is WelvalixMiniScopeMode mode)
            {
                WelvalixMiniScopePrefStore.Instance.SetMode(mode);
            }
        }

        private void OnMiniScopeMaxChanged(object sender, SelectionChangedEventArgs e)
        {
            // This combo's items are plain ints rather than `ComboBoxItem` wrappers, so the
            // selected item itself is matched instead of a Tag.
            if (MiniScopeMaxCombo.SelectedItem is int count)
            {
                WelvalixMiniScopePrefStore.Instance.SetMaxCells(count);
            }
        }

        private void OnAutoFreqGainChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AutoFreqGainCombo.SelectedItem is ComboBoxItem item && item.Tag is int pct)
            {
                WelvalixAutoFreqPrefStore.Instance.SetGainPercent(pct);
            }
        }

        private void OnSortStripWidthChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SortStripWidthCombo.SelectedItem is ComboBoxItem item && item.Tag is int pct)
            {
                WelvalixSequenceSortPrefStore.Instance.SetStripPercent(pct);
            }
        }

        private void OnTimezoneChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TimezoneCombo.SelectedItem is ComboBoxItem item && item.Tag is int hours)
            {
                WelvalixTimezoneStore.Instance.SetOffsetHours(hours);
            }
            // This runs even when the selection did not match, so the time display is refreshed in
            // every case.
            UpdateLocalTime();
        }

        private void OnClockTick(object? sender, EventArgs e) => UpdateLocalTime();

        private void OnClosed(object? sender, EventArgs e)
        {
            // The null-conditional call means closing is handled even when no timer was created.
            _clockTimer?.Stop();
        }

        // ---- Handlers ----

        private void OnSettleCyclesChanged(int v) { _captureSettings.Welvalix.SettleCycles = v; SaveAndReload(); }
        /// <summary>
        /// Each handler assigns the field before calling `SaveAndReload`; in the reverse order the
        /// save would see the old value.
        /// </summary>
        private void OnStablePercentChanged(double v) { _captureSettings.Welvalix.StablePercent = v; SaveAndReload(); }
        private void OnOpenCircuitPercentChanged(double v) { _captureSettings.Welvalix.OpenCircuitPercent = v; SaveAndReload(); }
        private void OnGoldenMatchPercentChanged(double v) { _captureSettings.Welvalix.GoldenMatchPercent = v; SaveAndReload(); }
        private void OnCaptureHoldChanged(int v) { _captureSettings.Welvalix.CaptureHoldCycles = v; SaveAndReload(); }
        private void OnCaptureStablePercentChanged(double v) { _captureSettings.Welvalix.CaptureStablePercent = v; SaveAndReload(); }
        private void OnHuntFrequencyChanged(bool v) { _captureSettings.Welvalix.HuntFrequencyOnCapture = v; SaveAndReload(); }
        private void OnContinuousCaptureChanged(bool v) { _captureSettings.Welvalix.ContinuousCapture = v; SaveAndReload(); }
        private void OnSkipShortsOhmsChanged(double v) { _captureSettings.Welvalix.SkipShortsOhms = v; SaveAndReload(); }
        private void OnRecaptureMatchChanged(double v) { _captureSettings.Welvalix.RecaptureMatchPercent = v; SaveAndReload(); }
        private void OnRecaptureFloorChanged(double v) { _captureSettings.Welvalix.RecaptureFloorPercent = v; SaveAndReload(); }
        private void OnRecaptureCyclesChanged(int v) { _captureSettings.Welvalix.RecaptureCycles = v; SaveAndReload(); }
        private void OnSaveCompareSnapshotsChanged(bool v) { _captureSettings.Welvalix.SaveCompareSnapshots = v; SaveAndReload(); }
        private void OnSoundsChanged(bool v)
        {
            _captureSettings.Welvalix.SoundsEnabled = v;
            // The player is updated directly as well, so muting takes effect without depending on
            // the reload.
            WELVALIX.App.Audio.WelvalixSoundPlayer.Instance.Enabled = v;
            SaveAndReload();
        }
        private void OnActionStripChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ActionStripCombo.SelectedItem is ComboBoxItem item && item.Tag is bool compact)
            {
                // The flag is written to the capture settings and to its own store before saving,
                // keeping the two in step.
                _captureSettings.Welvalix.CompactActionStrip = compact;
                WelvalixCompactStripStore.Instance.Set(compact);
                // The save runs only inside the match, so a selection that is not a bool
                // `ComboBoxItem` triggers no save.
                SaveAndReload();
            }
        }
        private void OnRecentComparesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RecentComparesCombo.SelectedItem is ComboBoxItem item && item.Tag is bool show)
            {
                // This follows the same order as the action-strip handler: capture settings, then
                // store, then save.
                _captureSettings.Welvalix.ShowRecentCompares = show;
                WelvalixRecentComparesStore.Instance.Set(show);
                SaveAndReload();
            }
        }
    }
}
