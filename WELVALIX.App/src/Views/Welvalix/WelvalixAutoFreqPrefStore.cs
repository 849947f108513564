/*
 * Keeps one process-wide SET FREQUENCY gain percentage. The value is read once from the settings
 * JSON under the resolved root when the singleton is first built. Each accepted new choice is
 * written back, then announced through Changed. Read and write failures fall back silently, so a
 * value in memory is always available.
 */
using System;
using System.IO;
using WELVALIX.Core;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Process-wide memory of the auto-test lineup's SET FREQUENCY
    /// gain — persisted (WELVALIX.Core.Settings.WelvalixSettings.AutoFreqGainPercent).
    /// Only the percentages in GainOptions are accepted.
    /// </summary>
    public sealed class WelvalixAutoFreqPrefStore
    {
        public static WelvalixAutoFreqPrefStore Instance { get; } = new WelvalixAutoFreqPrefStore();

        public static readonly int[] GainOptions = { 5, 10, 15, 20, 30, 50 };

        private double _gainPercent;
        public event Action? Changed;

        private WelvalixAutoFreqPrefStore()
        {
            // With no root, no settings file or a failed load, the gain starts at 15; a loaded
            // value is used as stored.
            _gainPercent = LoadPersisted();
        }

        /// <summary>Last operator-chosen SET FREQUENCY gain (whole percent).</summary>
        public int GainPercent => (int)Math.Round(_gainPercent);

        /// <summary>Same gain as a fraction.</summary>
        public double GainFraction => _gainPercent / 100.0;

        public void SetGainPercent(int percent)
        {
            // A value outside GainOptions is ignored, as is one equal to the rounded current gain;
            // with 15 stored, SetGainPercent(15) neither persists nor raises Changed.
            if (Array.IndexOf(GainOptions, percent) < 0 || percent == GainPercent) return;
            _gainPercent = percent;
            Persist();
            Changed?.Invoke();
        }

        private static double LoadPersisted()
        {
            double pct = 15.0;
            try
            {
                string? path = SettingsPath();
                if (path != null && File.Exists(path))
                    pct = SystemSettings.Load(path).Welvalix.AutoFreqGainPercent;
            }
            catch { /* default */ }
            return pct;
        }

        private void Persist()
        {
            try
            {
                string? path = SettingsPath();
                // Only an existing settings file is updated; without one the new gain lives in
                // memory for this process only.
                if (path == null || !File.Exists(path)) return;
                SystemSettings ss = SystemSettings.Load(path);
                ss.Welvalix.AutoFreqGainPercent = _gainPercent;
                ss.Save(path);
            }
            catch { /* GUI preference — non-fatal */ }
        }

        private static string? SettingsPath()
        {
            string? welvalixRoot = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            return welvalixRoot is null ? null : Path.Combine(welvalixRoot, "settings", "system_settings.json");
        }
    }
}
