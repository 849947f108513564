/*
 * Puts one Compare toggle on an instrument; pressing it clears any recalled history snapshot and
 * asks WelvalixLatchStore to toggle that instrument's latch. Its active look follows the latch store
 * and its visibility follows the workspace mode store, each filtered to this instrument's id and
 * posted to the UI thread. Subscriptions are made on attach and removed on detach, and both states
 * are refreshed once on attach.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>Basic-mode compare control — a single latch-style toggle. Pressing latches the current
    /// stable signature as the golden reference; the live signature is then overlaid against it as other
    /// parts are probed. Press again to release both. Pressing also clears any recalled history compare.
    /// Shown and enabled only in Basic mode.</summary>
    public sealed class WelvalixComparePill : UserControl
    {
        private readonly string _instrumentId;
        private readonly WelvalixModeButton _btn;
        private bool _subscribed;
        private Action<string>? _onLatched;
        private Action<string>? _onMode;

        public WelvalixComparePill(string instrumentId)
        {
            _instrumentId = instrumentId;
            _btn = new WelvalixModeButton("◉", "Compare",
                "Compare: latch a stable signature as the yellow golden reference, then probe other parts to overlay " +
                "each in blue against it. Press again to release both. Basic mode only.",
                "vitrace_compare.png");
            _btn.Clicked += (_, _) =>
            {
                // Clearing the recall before the toggle request keeps a history snapshot from
                // staying shown once the latch changes.
                WelvalixRecalledCompareStore.Instance.Clear();
                WelvalixLatchStore.Instance.RequestToggle(_instrumentId);
            };
            Content = _btn;

            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        private void Subscribe()
        {
            if (_subscribed) { return; }
            _subscribed = true;
            // Both stores raise events for every instrument; Mine keeps only this id, compared
            // case-insensitively.
            _onLatched = id => { if (Mine(id)) { Avalonia.Threading.Dispatcher.UIThread.Post(RefreshActive); } };
            _onMode = id => { if (Mine(id)) { Avalonia.Threading.Dispatcher.UIThread.Post(RefreshEnabled); } };
            WelvalixLatchStore.Instance.StageChanged += _onLatched;
            WelvalixWorkspaceModeStore.Instance.Changed += _onMode;
            // Events raised while the pill was detached were missed, so both states are read
            // directly on attach.
            RefreshActive();
            RefreshEnabled();
        }

        private void Unsubscribe()
        {
            if (_onLatched != null) { WelvalixLatchStore.Instance.StageChanged -= _onLatched; _onLatched = null; }
            if (_onMode != null) { WelvalixWorkspaceModeStore.Instance.Changed -= _onMode; _onMode = null; }
            _subscribed = false;
        }

        private bool Mine(string id) => string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase);
        private void RefreshActive() => _btn.IsActive = WelvalixLatchStore.Instance.IsLatched(_instrumentId);

        private void RefreshEnabled()
        {
            bool basic = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId) == WelvalixWorkspaceMode.Basic;
            // Outside Basic mode the pill is both hidden and unclickable.
            IsVisible = basic;
            _btn.IsInteractionEnabled = basic;
        }
    }
}
