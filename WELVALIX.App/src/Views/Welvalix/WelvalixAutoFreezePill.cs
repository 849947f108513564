/*
 * A toggle pill for one instrument's Auto Freeze state. A click only asks the store to toggle; the
 * pill's lit state follows WelvalixAutoFreezeStore.Changed. The pill is visible and clickable only
 * while the instrument's workspace mode is Basic. Both store events are filtered to this
 * instrument and handled on the UI thread, and the subscription lasts only while the pill is in
 * the visual tree.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// The front-panel "Auto Freeze" toggle pill. Self-contained UserControl: reads
    /// <see cref="WelvalixAutoFreezeStore"/>'s active state, requests a flip on click, and hides itself
    /// outside <see cref="WelvalixWorkspaceMode.Basic"/> (Auto Freeze is Basic-only).
    /// </summary>
    public sealed class WelvalixAutoFreezePill : UserControl
    {
        private readonly string _instrumentId;
        private readonly WelvalixModeButton _btn;
        private bool _subscribed;
        private Action<string>? _onActive;
        private Action<string>? _onMode;

        public WelvalixAutoFreezePill(string instrumentId)
        {
            _instrumentId = instrumentId;
            _btn = new WelvalixModeButton("❄", "Auto Freeze",
                "Auto Freeze: holds the blue trace at the last stable signature (the red live trace keeps running), "
                + "re-freezing on each new stable contact. A separate mode from Compare. Basic mode only.",
                "freeze.png", false);
            // The click does not change any state itself; if nothing handles ToggleRequested,
            // nothing happens.
            _btn.Clicked += (_, _) => WelvalixAutoFreezeStore.Instance.RequestToggle(_instrumentId);
            Content = _btn;
            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        private void Subscribe()
        {
            // _subscribed stops a second attach from adding duplicate handlers.
            if (_subscribed) return;
            _subscribed = true;
            // Store events may come from any thread and any instrument, so each handler checks the
            // id ignoring case and posts the refresh to the UI thread.
            _onActive = id => { if (Mine(id)) Dispatcher.UIThread.Post(RefreshActive); };
            _onMode = id => { if (Mine(id)) Dispatcher.UIThread.Post(RefreshEnabled); };
            WelvalixAutoFreezeStore.Instance.Changed += _onActive;
            WelvalixWorkspaceModeStore.Instance.Changed += _onMode;
            // The pill is refreshed right away, because store changes made while it was detached
            // raised no event it could see.
            RefreshActive(); RefreshEnabled();
        }

        private void Unsubscribe()
        {
            if (_onActive != null) { WelvalixAutoFreezeStore.Instance.Changed -= _onActive; _onActive = null; }
            if (_onMode != null) { WelvalixWorkspaceModeStore.Instance.Changed -= _onMode; _onMode = null; }
            _subscribed = false;
        }

        private bool Mine(string id) => string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase);

        private void RefreshActive() => _btn.IsActive = WelvalixAutoFreezeStore.Instance.IsActive(_instrumentId);

        private void RefreshEnabled()
        {
            // Any mode other than Basic both hides the pill and disables the button.
            bool basic = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId) == WelvalixWorkspaceMode.Basic;
            IsVisible = basic;
            _btn.IsInteractionEnabled = basic;
        }
    }
}
