/*
 * Holds the Mini-Scope mode and cell cap in one instance whose private constructor loads them from
 * the settings file once. Each setter ignores a value that changes nothing, writes a real change
 * back to that file, then raises Changed. The file is only read and rewritten, never created, so
 * without it changes last only until exit.
 */
using System;
using System.IO;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;
using WELVALIX.Core.UI.Welvalix;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>The Mini-Scope display preference, process-wide: the mode every
    /// Mini-Scope opens in and the cap on how many can coexist. Persisted to
    /// settings/system_settings.json (WELVALIX section) on change, so the choice
    /// survives an app restart; read back once at startup.</summary>
    public sealed class WelvalixMiniScopePrefStore
    {
        /// <summary>The pill's allowed cap settings (the flyout shows exactly these).</summary>
        public static readonly int[] MaxOptions = { 8, 16, 32 };

        public static WelvalixMiniScopePrefStore Instance { get; } = new();

        private WelvalixMiniScopeMode _mode;
        private int _maxCells;

        /// <summary>Raised on any change on this instance.</summary>
        public event Action? Changed;

        private WelvalixMiniScopePrefStore()
        {
            var loaded = LoadPersisted();
            _mode = loaded.Mode;
            _maxCells = loaded.Max;
        }

        public WelvalixMiniScopeMode Mode => _mode;
        public int MaxCells => _maxCells;

        public void SetMode(WelvalixMiniScopeMode mode)
        {
            if (mode == _mode) return;
            _mode = mode;
            Persist();
            Changed?.Invoke();
        }

        public void SetMaxCells(int maxCells)
        {
            // Values outside MaxOptions are ignored without error; for example, 12 leaves the cap
            // unchanged while 32 is stored.
            if (Array.IndexOf(MaxOptions, maxCells) < 0 || maxCells == _maxCells) return;
            _maxCells = maxCells;
            Persist();
            Changed?.Invoke();
        }

        private static (WelvalixMiniScopeMode Mode, int Max) LoadPersisted()
        {
            // These defaults are used when the file is missing or unreadable, or holds a mode name
            // that does not parse or a cap not in MaxOptions.
            var mode = WelvalixMiniScopeMode.Dynamic;
            var max = 16;
            try
            {
                var path = SettingsPath();
                if (path != null && File.Exists(path))
                {
                    var s = SystemSettings.Load(path).Welvalix;
                    // This Enum.TryParse overload is case-sensitive, so the stored text must match
                    // the member name as ToString wrote it.
                    if (Enum.TryParse(s.MiniScopeMode, out WelvalixMiniScopeMode m)) mode = m;
                    if (Array.IndexOf(MaxOptions, s.MaxMiniScopes) >= 0) max = s.MaxMiniScopes;
                }
            }
            catch { /* settings unreadable → defaults; never fail boot */ }
            return (mode, max);
        }

        /// <summary>Writes the two keys back (preserving every other setting and
        /// its values); silent on any I/O failure — the in-memory value still governs.</summary>
        private void Persist()
        {
            try
            {
                var path = SettingsPath();
                // Loads the whole settings file and saves it back with only these two keys
                // changed; the caller raises Changed whether or not this save succeeded.
                if (path == null || !File.Exists(path)) return;
                var s = SystemSettings.Load(path);
                s.Welvalix.MiniScopeMode = _mode.ToString();
                s.Welvalix.MaxMiniScopes = _maxCells;
                s.Save(path);
            }
            catch { /* persisted pref is a convenience; in-memory value still governs */ }
        }

        private static string? SettingsPath()
        {
            // The root is resolved from the app's base directory on every call, and a null root
            // gives a null path, which both load and save treat as no file.
            var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            return root == null ? null : Path.Combine(root, "settings", "system_settings.json");
        }
    }
}
