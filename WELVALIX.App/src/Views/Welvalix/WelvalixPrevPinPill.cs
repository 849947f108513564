/*
 * Wraps a mode button that asks the previous-pin store to step this instrument back one pin when
 * clicked. On attach it copies the store's enabled flag onto the button and shows or hides itself
 * from the workspace mode. It then listens for enabled-flag and mode events for its own instrument
 * id, and detaching drops both handlers. Events are filtered by id and posted to the UI thread
 * before they touch controls.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Bottom-ribbon "PREV PIN" — a ribbon button that steps the test back one pin. Hosts an
/// <see cref="WelvalixModeButton"/>; clicking fires <see cref="WelvalixPrevPinStore.StepBackRequested"/>
/// for this instrument. The button is enabled while <see cref="WelvalixPrevPinStore.IsEnabled"/>
/// is true, and the pill is hidden in the Basic workspace.
/// </summary>
public sealed class WelvalixPrevPinPill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixModeButton _btn;
    private Action<string>? _onEnabledChanged;
    private Action<string>? _onModeChanged;

    /// <param name="instrumentId">The TEST this pill addresses (per-instrument ribbon).</param>
    public WelvalixPrevPinPill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _btn = new WelvalixModeButton(
            glyph: "↺",
            label: "Previous Pin",
            tooltip:
                "Previous Pin: step back to re-capture (Capture) or re-test (Auto Test) the "
                + "prior pin.",
            iconFile: "previous pin.png");
        // The click does no stepping itself; it only raises StepBackRequested through the store,
        // for whichever listener performs the step.
        _btn.Clicked += (_, _) => WelvalixPrevPinStore.Instance.RequestStepBack(_instrumentId);
        Content = _btn;

        // Nothing renders in the constructor, so the enabled state and visibility are first set on
        // attach.
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        // Pulled at attach because an EnabledChanged raised while detached was missed. The store
        // answers true for an instrument that was never set.
        _btn.IsInteractionEnabled = WelvalixPrevPinStore.Instance.IsEnabled(_instrumentId);
        RefreshVisible();
        // Already subscribed from an earlier attach with no detach in between; returning avoids
        // duplicate handlers.
        if (_onEnabledChanged is not null)
        {
            return;
        }
        _onEnabledChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Dispatcher.UIThread.Post(() =>
                _btn.IsInteractionEnabled = WelvalixPrevPinStore.Instance.IsEnabled(_instrumentId));
        };
        WelvalixPrevPinStore.Instance.EnabledChanged += _onEnabledChanged;
        // Hide PREV PIN in Basic, where there is no pin workflow.
        _onModeChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Mode changes affect only visibility, so only RefreshVisible is posted.
            Dispatcher.UIThread.Post(RefreshVisible);
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
    }

    private void RefreshVisible()
    {
        // Every mode except Basic shows the pill.
        IsVisible = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId) != WelvalixWorkspaceMode.Basic;
    }

    private void Unsubscribe()
    {
        // Each handler is removed and nulled separately, so the next attach subscribes afresh.
        if (_onEnabledChanged is not null)
        {
            WelvalixPrevPinStore.Instance.EnabledChanged -= _onEnabledChanged;
            _onEnabledChanged = null;
        }
        if (_onModeChanged is not null)
        {
            WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            _onModeChanged = null;
        }
    }
}
