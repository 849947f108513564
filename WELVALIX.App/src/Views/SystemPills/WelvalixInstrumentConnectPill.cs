/*
 * Shows one instrument's connection state as an icon and label, and turns a click into a connect
 * request sent to that instrument. The click handler only publishes a configRequest carrying the
 * action; the pill repaints only when a configReply from the same instrument arrives, or from the
 * seeded snapshot, so the display always follows what the instrument reports. Attaching to the
 * visual tree seeds from the snapshot lookup first and then subscribes. Detaching unsubscribes, so
 * a pill that is off screen holds no bus subscription and can attach again later. LastState and
 * LastText are the only state shared between the message path and the repaint.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Recording;

namespace WELVALIX.App.Views.SystemPills;

/// <summary>
/// Per-instrument connect/disconnect pill for the Live tab's top row —
/// the companion to <see cref="SystemRpsPill"/>. Mirrors
/// the Python <a href="PythonApp/welvalix_app/ui/status_bar.py">StatusBar</a>'s
/// <c>_build_instrument_connect_pill</c> + <c>_on_connect_pill_clicked</c>
/// 1:1 — same 7 icons, same 5 foreground colours, same "publish
/// configRequest{action=connectClicked} to the instrument's unique_id"
/// behaviour.
///
/// State is published by the instrument FROM its own worker thread;
/// the bus's dispatcher hops it onto the UI thread before this pill's
/// subscription fires. Click also only PUBLISHES (never writes label
/// fields directly) so the visible icon always reflects what the
/// instrument says, even when the click races with a transition.
///
/// One pill per pollable instrument — Pressure doesn't get one (no
/// connect/disconnect concept) so the Live row hosts BV1, BV2, Power,
/// and Therm chips.
/// </summary>
public sealed class WelvalixInstrumentConnectPill : UserControl
{
    /// <summary>
    /// The pill sends only this verb; which action it means (connect, retry or disconnect) is left
    /// to the instrument's current state.
    /// </summary>
    private const string ClickAction = "connectClicked";

    private readonly string _uniqueId;
    private readonly IBus _bus;
    /// <summary>
    /// Optional; when null, a newly attached pill shows "idle"/"Connect" until the first
    /// configReply arrives.
    /// </summary>
    private readonly Func<string, IReadOnlyDictionary<string, object?>?>? _snapshotLookup;
    private readonly Image _icon;
    private readonly TextBlock _label;
    private readonly Button _button;

    /// <summary>
    /// Non-null exactly while subscribed; Subscribe and Unsubscribe both use it to stay idempotent.
    /// </summary>
    private BusConsumer? _consumer;

    /// <summary>
    /// The two state fields we mirror from the instrument's lastFields
    /// snapshot. Mirrors Python's <c>_CONFIG_EMIT_FIELDS_*</c>
    /// (welvalix_app/ui/status_bar.py:287-304). The Avalonia port exposes
    /// just these because the rest (currentLowHigh band, etc.) drive
    /// other UI affordances that this pill doesn't need.
    /// </summary>
    public string LastState { get; private set; } = "idle";
    /// <summary>
    /// These defaults are what the pill paints before any snapshot or reply has supplied values.
    /// </summary>
    public string LastText { get; private set; } = "Connect";

    // Mirror Python's reduced status-bar pill surface (status_bar.py
    // _INSTRUMENT_CONNECT_PILL_WIDTH=86 + icon 72×48 inside an 18px inset).
    // Sibling of SystemRpsPill.
    private const double ButtonWidth  = 86;
    /// <summary>
    /// Button is 86×78 and the icon 72×48; the icon plus the 11 px label must fit inside the button
    /// height.
    /// </summary>
    private const double ButtonHeight = 78;
    private const double IconWidth  = 72;
    private const double IconHeight = 48;

    public WelvalixInstrumentConnectPill(
        string uniqueId,
        IBus bus,
        Func<string, IReadOnlyDictionary<string, object?>?>? snapshotLookup = null)
    {
        _uniqueId = uniqueId;
        _bus = bus;
        _snapshotLookup = snapshotLookup;

        // Uniform stretch keeps each icon's aspect ratio inside the 72×48 box.
        _icon = new Image { Width = IconWidth, Height = IconHeight, Stretch = Stretch.Uniform };
        _label = new TextBlock { FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.White };

        var contentPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        contentPanel.Children.Add(_icon);
        contentPanel.Children.Add(_label);

        _button = new Button
        {
            Width = ButtonWidth,
            Height = ButtonHeight,
            Padding = new Avalonia.Thickness(2, 0),
            Content = contentPanel,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Top,
            // Ribbon palette (default) — matches the rest of the Live tab's RPS pills.
            // ColourRibbonBg is pure black per Theme/app.py:155.
            // Palette-brush lookup so
            // ConnectPill reads ColourRibbonBg from the runtime resources,
            // matching SystemRpsPill / RibbonConnectPill.
            Background = PillPalette.Brush("colourRibbonBg"),
            BorderThickness = new Avalonia.Thickness(0),
            CornerRadius = new Avalonia.CornerRadius(0),
        };
        // The button goes through the public HandleClick, so the same publish can be triggered
        // without a real click.
        _button.Click += (_, _) => HandleClick();
        ToolTip.SetTip(_button,
            $"Connect or disconnect {uniqueId}. Click again to retry / disconnect - the instrument decides what the click means based on its current state.");

        Content = _button;
        // Paints the default idle/"Connect" look at once, so the pill is never blank before it is
        // attached.
        ApplyVisualState();

        // Subscription follows the visual tree: re-attaching seeds and subscribes again, and
        // detaching drops the bus subscription.
        AttachedToVisualTree += (_, _) => OnAttach();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    /// <summary>
    /// Fires the same config-request envelope the Python pill emits:
    /// publish to the instrument's unique_id with action=connectClicked.
    /// The instrument's configHandler looks up the action, resets its
    /// own state / button text to "connecting…", and re-dispatches to
    /// <c>connectToInstrument</c> (the same path the Settings pane's
    /// Connect button takes). Pill-as-publisher — never
    /// inline-callback dispatch (that runs on the UI thread).
    /// </summary>
    public void HandleClick()
    {
        // Nothing is written to the label or icon here; the visible change waits for the
        // instrument's configReply.
        _bus.PublishConfigRequest(_uniqueId, new Dictionary<string, object?>
        {
            ["action"] = ClickAction,
        });
    }

    /// <summary>
    /// These hooks let tests run the seed and subscribe steps without attaching the control to a
    /// visual tree.
    /// </summary>
    internal void SeedFromSnapshotForTests() => SeedFromSnapshot();
    internal void SubscribeForTests() => Subscribe();

    /// <summary>
    /// Seeding runs before subscribing, so any configReply delivered afterwards overrides the
    /// snapshot values.
    /// </summary>
    private void OnAttach() { SeedFromSnapshot(); Subscribe(); }

    /// <summary>
    /// Pill state seed. Reads the live instrument's
    /// lastFields snapshot via the constructor-injected lookup and applies
    /// it before the bus subscriber goes live. Without this the pill paints
    /// the InstrumentStates registry's initial "idle" placeholder over the
    /// instrument's actual emitted state — Connect button painted RED when
    /// the instrument is in step_color_yellow watchdog.
    /// </summary>
    private void SeedFromSnapshot()
    {
        // A missing lookup, or no snapshot for this id, leaves the current state and text
        // unchanged.
        if (_snapshotLookup is null) return;
        var fields = _snapshotLookup(_uniqueId);
        if (fields is null) return;
        ApplyFromFields(fields);
    }

    private void Subscribe()
    {
        if (_consumer != null) return;
        // Captured during attach, which Avalonia raises on the UI thread, and passed to the bus
        // along with the consumer.
        var capturedContext = System.Threading.SynchronizationContext.Current;
        _consumer = new BusConsumer(_uniqueId, OnBusMessage);
        _bus.Subscribe(_uniqueId, _consumer, capturedContext);
    }

    private void Unsubscribe()
    {
        if (_consumer == null) return;
        _bus.Unsubscribe(_consumer);
        // Clearing the field lets a later attach subscribe again.
        _consumer = null;
    }

    private void OnBusMessage(WelvalixMessage message)
    {
        // Other message types from this instrument are ignored; only configReply carries the
        // button fields.
        if (message.Type != "configReply") return;
        ApplyFromFields(message.Fields);
    }

    private void ApplyFromFields(IReadOnlyDictionary<string, object?> fields)
    {
        // Each field updates on its own, and a missing, non-string or empty value keeps the old
        // one. For example, a reply with only connectButtonText "Disconnect" changes the label but
        // keeps the previous state and icon.
        if (fields.TryGetValue("connectButtonState", out var stateV)
            && stateV is string s && !string.IsNullOrEmpty(s))
        {
            LastState = s;
        }
        if (fields.TryGetValue("connectButtonText", out var textV)
            && textV is string t && !string.IsNullOrEmpty(t))
        {
            LastText = t;
        }
        // Always repaints, even when neither field changed.
        ApplyVisualState();
    }

    private void ApplyVisualState()
    {
        _label.Text = LastText;
        // The state string picks both the icon and the label colour; the label text comes only
        // from LastText.
        _icon.Source = PickIcon(LastState);
        _label.Foreground = PickLabelBrush(LastState);
    }

    /// <summary>
    /// Map a state string to one of the 7 Python icons in the same
    /// priority order Python's <c>_INSTRUMENT_CONNECT_ICON_MAP</c>
    /// walks (green, idle, off-white, red, yellow, yellow_highland,
    /// green_healthy). Falls back to <c>_icon_idle</c> for any unknown
    /// state — same defensive return as Python.
    /// </summary>
    public static Bitmap? PickIcon(string? state) => ConnectPillVisuals.PickIcon(state);

    /// <summary>
    /// Delegates to the shared <see cref="ConnectPillVisuals"/>
    /// label-colour table (kept as a converter for the legacy API surface).
    /// </summary>
    public static Avalonia.Media.IBrush PickLabelBrush(string? state) => ConnectPillVisuals.PickLabelBrush(state);

    /// <summary>
    /// Passes on only messages whose Src is this pill's instrument id, and swallows any exception
    /// the handler throws.
    /// </summary>
    private sealed class BusConsumer : IMessageConsumer
    {
        private readonly string _src;
        private readonly Action<WelvalixMessage> _onMessage;

        public BusConsumer(string src, Action<WelvalixMessage> onMessage)
        {
            _src = src;
            _onMessage = onMessage;
        }

        public void OnMessage(WelvalixMessage message)
        {
            // The comparison ignores case, so a message from "bv1" also reaches a pill built for
            // "BV1".
            if (!string.Equals(message.Src, _src, StringComparison.OrdinalIgnoreCase)) return;
            // A failing handler is dropped silently, so the pill keeps whatever it showed before
            // and the bus dispatch goes on.
            try { _onMessage(message); } catch { /* consumer guard */ }
        }
    }
}
