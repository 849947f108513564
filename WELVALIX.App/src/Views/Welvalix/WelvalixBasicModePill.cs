/*
 * A toolbar pill that switches its instrument's workspace to Basic mode and lights up while that
 * instrument's stored mode is Basic. It listens to the shared mode store only while it is in the
 * visual tree. On each change for its own instrument id, it re-reads the mode on the UI thread.
 */
namespace WELVALIX.App.Views.Welvalix;

using Avalonia.Controls;
using Avalonia.Threading;

public sealed class WelvalixBasicModePill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixModeButton _btn;
    private bool _subscribed;
    private Action<string>? _onModeChanged;

    public WelvalixBasicModePill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _btn = new WelvalixModeButton("◎", "Basic",
            "Basic mode: clip onto a single component and read it: live V-I scope + signal generator, an estimated R / C / L value, and a page of example signatures to compare against. No test plan needed.",
            "vitrace.png");
        // A click only writes the mode to the store, and the active look then follows from the
        // Changed event.
        _btn.Clicked += (_, _) => WelvalixWorkspaceModeStore.Instance.Set(_instrumentId, WelvalixWorkspaceMode.Basic);
        Content = _btn;

        AttachedToVisualTree  += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        // Guards against adding a second handler if the control is attached again without
        // detaching first.
        if (_subscribed) return;
        _subscribed  = true;
        _onModeChanged = id =>
        {
            // Ids match case-insensitively. Refresh is posted, so the store may raise Changed from
            // any thread.
            if (string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                Dispatcher.UIThread.Post(Refresh);
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
        // Syncs immediately, because the mode may have changed while the pill was detached.
        Refresh();
    }

    private void Unsubscribe()
    {
        if (_onModeChanged is not null)
        {
            WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            _onModeChanged = null;
        }
        _subscribed = false;
    }

    private void Refresh() =>
        _btn.IsActive = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId) == WelvalixWorkspaceMode.Basic;
}
