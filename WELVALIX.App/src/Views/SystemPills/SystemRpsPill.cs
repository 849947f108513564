/*
 * Shows one of the run, pause or stop recording buttons, with its icon and label taken from the
 * system recording state. A click publishes a configRequest addressed to "system.buffer" with the
 * action verb for this button's kind; the pill does not change itself. While it is attached, it
 * listens for configReply messages from "system.buffer", reads the integer recordingState field,
 * and repaints when that state changes. Attach and detach add and remove the single bus consumer.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Recording;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Views.SystemPills;

/// <summary>
/// Avalonia mirror of Python <c>StatusBar._apply_run_enabled</c> / pause /
/// stop visual updates — bridges <see cref="SystemRecordingState"/> +
/// the two enable flags into a <see cref="RecordingPillVisual"/> snapshot.
/// Subscribes to <c>system.buffer</c>'s LastFields cache so newly-mounted
/// pills paint the right icon.
/// </summary>
public sealed class SystemRpsPill : Button
{
    /// <summary>
    /// Fixed for the pill's lifetime; it selects the action verb sent on click and which icon
    /// family ApplyVisual resolves.
    /// </summary>
    private readonly RpsKind _kind;
    private readonly IBus _bus;
    private readonly Image _iconImage;
    private readonly TextBlock _labelText;
    private BusConsumer? _consumer;
    /// <summary>
    /// Starts at the enum's default value; ApplyVisual treats any value other than Recording or
    /// Paused as idle.
    /// </summary>
    private SystemRecordingState _state;

    public SystemRpsPill(RpsKind kind, IBus bus)
    {
        _kind = kind;
        _bus  = bus;

        _iconImage = new Image { Width = 72, Height = 48, Stretch = Stretch.Uniform };
        _labelText = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        panel.Children.Add(_iconImage);
        panel.Children.Add(_labelText);

        // Fresh pill visible dimensions (cosmetic 2026-06-02):
        // 76 wide × 78 tall, black background, icon 72×48 px inside an 18-px inset.
        // Python's RPS_BUTTON_WIDTH=76 + RECORDING_PILL_HEIGHT=84 (status_bar.py:137).
        Width  = 76;
        // Fixed 76×78 size; the 72×48 icon and the 11 px label are stacked inside it.
        Height = 78;
        Padding = new Avalonia.Thickness(2, 0);
        Content = panel;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        VerticalContentAlignment   = VerticalAlignment.Top;
        // Black background; explicit SolidColorBrush rather than
        // reading PillPalette.BtnBg ('#C0' → navy) so the pill reads as intentionally
        // black not as an unstyled grey button.
        Background = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse("#000000"));
        BorderThickness = new Avalonia.Thickness(0);
        CornerRadius    = new Avalonia.CornerRadius(0);

        // Paints the default (idle-mapped) look before any reply has arrived.
        ApplyVisual();

        Click += OnClick;
        AttachedToVisualTree += (_, _) => OnAttach();
        DetachedFromVisualTree += (_, _) => OnDetach();
    }

    private void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Mirror Python StatusBar._italic_rps_click pattern — publish a
        // configRequest send at status_bar.py:3657 to system.buffer's
        // configHandler at buffer.py:391. The buffer dispatches the
        // action verb through RpsActions → RPS state advances →
        // backendChange echoes through the bus → this pill's cache
        // updates → ApplyVisual repaints. The Avalonia port's
        // RibbonConnectPill (RIBBONPILLS slice 16) was already sending
        // this shape; SystemRpsPill was missing it.
        var verb = SystemRecordingVerbs.For(_kind);
        // Src is set to "system.buffer", the target whose configHandler receives the request, not
        // to this pill.
        var msg = new WelvalixMessage
        {
            T     = WelvalixMessage.NowMicroseconds(),
            Type  = "configRequest",
            Src   = "system.buffer",
        };
        msg.Fields["action"] = verb;
        // The pill's look changes only when the resulting configReply comes back through
        // BusConsumer.
        _bus.Publish(msg);
    }

    private void OnAttach()
    {
        // Guards against a second subscription if attach fires again without a detach.
        if (_consumer != null) return;
        var capturedContext = System.Threading.SynchronizationContext.Current;
        _consumer = new BusConsumer(this);
        _bus.Subscribe("system.buffer", _consumer, capturedContext);
    }

    private void OnDetach()
    {
        if (_consumer == null) return;
        _bus.Unsubscribe(_consumer);
        // Clearing the field lets the next attach subscribe again.
        _consumer = null;
    }

    // Bus message landed via UIDispatcher (sync-context bus route),
    // not via Subscribers iteration — OnMessage from BusConsumer
    // routes through here once the sync-context lands the callback
    // on the UI thread.
    private void OnStateMessage(SystemRecordingState s)
    {
        // Skips the repaint when a reply repeats the current state.
        if (s == _state) return;
        _state = s;
        ApplyVisual();
    }

    private void ApplyVisual()
    {
        var legacyState = _state switch
        {
            SystemRecordingState.Recording => RecordingStateEnum.Recording,
            SystemRecordingState.Paused    => RecordingStateEnum.Paused,
            _                              => RecordingStateEnum.Idle,
        };
        // isConnected and isWithinStoppingTransient are held constant here, so the look depends only on
        // the recording state and this pill's kind.
        var visual = RecordingPillVisuals.Resolve(
            isConnected: true, legacyState, _kind, isWithinStoppingTransient: false);

        // Any kind other than Run, Pause or Stop gets no icon.
        _iconImage.Source = _kind switch
        {
            RpsKind.Run   => IconToneResolver.ResolveRun(visual.Icon),
            RpsKind.Pause => IconToneResolver.ResolvePause(visual.Icon),
            RpsKind.Stop  => IconToneResolver.ResolveStop(visual.Icon),
            _             => null,
        };
        _labelText.Text = visual.Label;
        // Any tone other than White is drawn as grey #757575, so only two label colours are ever
        // used.
        _labelText.Foreground = visual.TextColour != ColourTone.White
            ? new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.Parse("#757575"))
            : Brushes.White;
    }

    private sealed class BusConsumer : IMessageConsumer
    {
        private readonly SystemRpsPill _owner;

        public BusConsumer(SystemRpsPill owner)
        {
            _owner = owner;
        }

        public void OnMessage(WelvalixMessage message)
        {
            if (message.Type != "configReply") return;
            if (message.Src != "system.buffer") return;
            if (!message.Fields.TryGetValue("recordingState", out var stateV)) return;
            // Requires a boxed int, so a long or double value is ignored; the cast to the enum
            // does not check the range.
            if (stateV is not int state) return;
            _owner.OnStateMessage((SystemRecordingState)state);
        }
    }
}
