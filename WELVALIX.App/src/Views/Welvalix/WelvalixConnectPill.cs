/*
 * Wraps a single button whose icon, text and label colour all come from the last connection state
 * and text reported by the session. The visuals are applied once at construction from the defaults
 * and then refreshed on every config reply while the control is attached. Clicks go straight to
 * the session, and the button changes its own look only when a reply arrives. Attach and detach
 * handling mirrors the connected-units pill: it subscribes, asks for a snapshot, and unsubscribes.
 */
namespace WELVALIX.App.Views.Welvalix;

using WELVALIX.App.Welvalix;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Instrument.Manager;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;

/// <summary>
/// Ribbon Connect button. Shows the icon, label text, and label colour for the
/// connection state carried by the session's WelvalixConfigReply, subscribing while
/// attached to the visual tree. A click delegates to WelvalixSession.ConnectClicked().
/// </summary>
public sealed class WelvalixConnectPill : UserControl
{
    private const double ButtonWidth = 86;
    private const double ButtonHeight = 78;
    private const double IconWidth = 72;
    private const double IconHeight = 48;

    private readonly WelvalixSession _session;
    private readonly Image _icon;
    private readonly TextBlock _label;
    /// <summary>
    /// Non-null exactly while subscribed; this prevents a second subscription on repeated attach
    /// events.
    /// </summary>
    private Action<WelvalixConfigReply>? _onReply;

    public string LastState { get; private set; } = "idle";
    public string LastText { get; private set; } = "Connect";

    public WelvalixConnectPill(WelvalixSession session)
    {
        _session = session;

        _icon = new Image
        {
            Width = IconWidth,
            Height = IconHeight,
            Stretch = Stretch.Uniform
        };

        _label = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Brushes.White
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(_icon);
        stack.Children.Add(_label);

        var button = new Button
        {
            Width = ButtonWidth,
            Height = ButtonHeight,
            Padding = new Thickness(2, 0),
            Content = stack,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Background = PillPalette.Brush("colourRibbonBg"),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new CornerRadius(0)
        };

        // A click changes no local state; the label and icon update only when the session answers
        // with a config reply.
        button.Click += (_, _) => _session.ConnectClicked();
        ToolTip.SetTip(button, "Connect or disconnect the WELVALIX. Click again to retry / disconnect, the instrument decides what the click means based on its current state.");

        Content = button;
        // Shows the "idle"/"Connect" defaults until the first reply comes in.
        ApplyVisualState();

        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        if (_onReply is not null) return;
        _onReply = ApplyReply;
        _session.ConfigReplyReceived += _onReply;
        // Requested after subscribing, so any reply it prompts reaches ApplyReply.
        _session.RequestSnapshot();
    }

    private void Unsubscribe()
    {
        if (_onReply is null) return;
        _session.ConfigReplyReceived -= _onReply;
        _onReply = null;
    }

    public void ApplyReply(WelvalixConfigReply reply)
    {
        // Both values are stored before ApplyVisualState, which reads them rather than the reply.
        LastState = reply.ConnectButtonState;
        LastText = reply.ConnectButtonText;
        ApplyVisualState();
    }

    /// <summary>
    /// The icon and the label colour are both chosen from the state string, and the text is shown
    /// as the session sent it.
    /// </summary>
    private void ApplyVisualState()
    {
        _label.Text = LastText;
        _icon.Source = ConnectPillVisuals.PickIcon(LastState);
        _label.Foreground = ConnectPillVisuals.PickLabelBrush(LastState);
    }
}
