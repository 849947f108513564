/*
 * Shows the selected test pin's status, label, component, pin number and pixel position for one
 * instrument card, or a "No pin selected" message. The control tree is built once in the
 * constructor, and Render only switches text and visibility between the empty message and the
 * detail panel. Render reads two per-instrument stores: the pin selection store for the pin Uid
 * and WelvalixPlanStore for the plan. The store subscriptions exist only while the control is in the
 * visual tree.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Pill that renders the currently-selected test pin's status, label, and
/// coordinates. Subscribes to
/// <see cref="WelvalixPlanStore.Changed"/> for plan updates and
/// <see cref="WelvalixPinSelectionStore.Changed"/> for selection updates.
///
/// <para>
/// <see cref="WelvalixPinSelectionStore"/> carries the selected pin's
/// <see cref="WelvalixPlanPin.Uid"/>.
/// </para>
/// </summary>
public class WelvalixTestPointPill : UserControl
{
    /// <summary>
    /// This is the key for both store lookups and the filter applied to every Changed event.
    /// </summary>
    private readonly string _instrumentId;
    private readonly StackPanel _root;
    private readonly TextBlock _emptyMsg;
    private readonly StackPanel _detail;
    /// <summary>
    /// The badge background is replaced on each Render to match the pin's effective status.
    /// </summary>
    private readonly Border _statusBadge;
    private readonly TextBlock _statusText;
    private readonly TextBlock _labelText;
    private readonly TextBlock _componentText;
    private readonly TextBlock _pinNumberText;
    private readonly TextBlock _coordsText;
    private readonly TextBlock _noTestText;
    /// <summary>
    /// The handler fields double as the subscribed flag: non-null means the handler is attached to
    /// the store's event.
    /// </summary>
    private Action<string>? _onPlanChanged;
    private Action<string>? _onPinSelectionChanged;

    public WelvalixTestPointPill(string instrumentId)
    {
        _instrumentId = instrumentId;

        _emptyMsg = new TextBlock
        {
            Text = "No pin selected",
            FontSize = 14,
            Foreground = Brushes.Gray,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 24, 0, 0)
        };

        _statusText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _statusBadge = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(3),
            Padding = new Avalonia.Thickness(8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = _statusText
        };

        _labelText = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White
        };
        _componentText = new TextBlock { FontSize = 12, Foreground = Brushes.LightGray };
        _pinNumberText = new TextBlock { FontSize = 12, Foreground = Brushes.LightGray };
        _coordsText = new TextBlock { FontSize = 11, Foreground = Brushes.Gray };
        _noTestText = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFAA66")),
            IsVisible = false
        };

        _detail = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Margin = new Avalonia.Thickness(12),
            IsVisible = false
        };
        _detail.Children.Add(_statusBadge);
        _detail.Children.Add(_labelText);
        _detail.Children.Add(_componentText);
        _detail.Children.Add(_pinNumberText);
        _detail.Children.Add(_coordsText);
        _detail.Children.Add(_noTestText);

        _root = new StackPanel();
        _root.Children.Add(_emptyMsg);
        _root.Children.Add(_detail);

        Content = _root;

        // Subscribing only while attached stops the long-lived store events from keeping a
        // detached pill alive and rendering it.
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();

        // The first Render runs before attachment, so the pill already shows the current selection
        // when it first appears.
        Render();
    }

    private void Subscribe()
    {
        // Attaching twice without a detach in between does not add a second handler.
        if (_onPlanChanged is not null) return;
        // This Render catches any plan or selection change that happened while the pill was
        // detached and unsubscribed.
        Render();
        _onPlanChanged = id =>
        {
            // Events for other instruments are ignored, and IDs are matched case-insensitively.
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Render is posted rather than called inline, so it always runs later on the UI
            // thread, whichever thread raised Changed.
            Dispatcher.UIThread.Post(Render);
        };
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;
        _onPinSelectionChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(Render);
        };
        WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;
    }

    private void Unsubscribe()
    {
        if (_onPlanChanged is not null)
        {
            WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
            _onPlanChanged = null;
        }
        if (_onPinSelectionChanged is not null)
        {
            WelvalixPinSelectionStore.Instance.Changed -= _onPinSelectionChanged;
            _onPinSelectionChanged = null;
        }
    }

    private void Render()
    {
        var pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
        // Only the plan is used; the path stored alongside it is ignored.
        var plan = WelvalixPlanStore.Instance.Get(_instrumentId).Item1;

        // A missing selection or a missing plan both fall back to the empty message.
        if (string.IsNullOrEmpty(pinUid) || plan is null)
        {
            _emptyMsg.IsVisible = true;
            _detail.IsVisible = false;
            return;
        }

        // The Uid match is ordinal. A selected Uid that no longer exists in the plan, for example
        // after a rebase, shows the empty message instead of stale details.
        var pin = plan.Pins.FirstOrDefault(p => p.Uid == pinUid);
        if (pin is null)
        {
            _emptyMsg.IsVisible = true;
            _detail.IsVisible = false;
            return;
        }

        // A pin whose ComponentUid matches no component is still shown, with the name "(no
        // component)".
        var component = plan.Components.FirstOrDefault(c => c.Uid == pin.ComponentUid);
        var componentName = component?.Name ?? "(no component)";
        // The badge shows the effective status from WelvalixPinMarkerBuilder, not the raw field, so it
        // agrees with the canvas marker.
        var status = WelvalixPinMarkerBuilder.EffectiveStatus(pin);

        _statusText.Text = status.ToString();
        _statusBadge.Background = StatusBrush(status);
        // A pin with no label is titled from its component and pin number; for example, component
        // U3, pin 7 gives "U3 · Pin 7".
        _labelText.Text = string.IsNullOrEmpty(pin.Label)
            ? $"{componentName} · Pin {pin.PinNumber}"
            : pin.Label;
        _componentText.Text = $"Component: {componentName}";
        _pinNumberText.Text = $"Pin: {pin.PinNumber}";
        // The "0.#" format keeps at most one decimal place: 12.34 prints as 12.3 and 12.0 prints
        // as 12.
        _coordsText.Text = $"Position: ({pin.PixelX:0.#}, {pin.PixelY:0.#}) px";
        _noTestText.IsVisible = pin.NoTest;
        _noTestText.Text = "Skipped (NoTest)";

        _emptyMsg.IsVisible = false;
        _detail.IsVisible = true;
    }

    /// <summary>Badge fill - the single <see cref="WelvalixPinMarkerBuilder.ColourFor"/> source, so this pill tracks the canvas marker colour automatically.</summary>
    private static IBrush StatusBrush(WelvalixPlanPinStatus s)
        => new SolidColorBrush(Avalonia.Media.Color.Parse(WelvalixPinMarkerBuilder.ColourFor(s)));
}
