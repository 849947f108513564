/*
 * Shows a one-line unit label whose text and colour follow the session's config replies. The
 * control subscribes and asks for a snapshot when it is attached and unsubscribes when it is
 * detached, so a reply prompted right after attaching can fill in the label.
 */
namespace WELVALIX.App.Views.Welvalix;

using WELVALIX.App.Welvalix;
using WELVALIX.App.Controls;
using WELVALIX.Instrument.Manager;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;

/// <summary>
/// Second ribbon pill: shows the connected WELVALIX's variant, serial, and calibration
/// certificate id (for example "Rev1:001a.1"). "WELVALIX" with no unit (not yet connected).
/// It drives itself from the session's ConfigReplyReceived and requests a snapshot
/// once it's attached to the visual tree.
/// </summary>
public sealed class WelvalixConnectedUnitsPill : UserControl
{
    private readonly WelvalixSession _session;
    private readonly TextBlock _label;
    /// <summary>
    /// Non-null exactly while subscribed; this guards against subscribing twice on repeated attach
    /// events.
    /// </summary>
    private Action<WelvalixConfigReply>? _onReply;

    public string LastLabel { get; private set; } = "WELVALIX";
    public string LastState { get; private set; } = "idle";

    public WelvalixConnectedUnitsPill(WelvalixSession session)
    {
        _session = session;

        _label = new TextBlock
        {
            Text = LastLabel,
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ConnectPillVisuals.PickLabelBrush(LastState)
        };

        Padding = new Avalonia.Thickness(8, 0);
        Content = _label;

        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        if (_onReply is not null) return;
        _onReply = ApplyReply;
        _session.ConfigReplyReceived += _onReply;
        // Requested only after the handler is attached, so any reply it prompts is not missed.
        _session.RequestSnapshot();
    }

    private void Unsubscribe()
    {
        if (_onReply is null) return;
        _session.ConfigReplyReceived -= _onReply;
        // Cleared so that a later re-attach subscribes again.
        _onReply = null;
    }

    public void ApplyReply(WelvalixConfigReply reply)
    {
        // The label text and the state are stored before the TextBlock is updated, so LastLabel
        // and LastState always match what is shown.
        LastLabel = BuildLabel(reply.Variant, reply.SerialNumber, reply.CalCertId);
        LastState = reply.ConnectButtonState;
        _label.Text = LastLabel;
        _label.Foreground = ConnectPillVisuals.PickLabelBrush(LastState);
    }

    /// <summary>Builds the "Variant:Serial.CalCert" label text; "WELVALIX" when there's no unit yet.</summary>
    public static string BuildLabel(string variant, string serial, string? calCertId = null)
    {
        // For example, (" Rev1 ", "001a", "1") gives "Rev1:001a.1". A blank variant becomes "WELVALIX",
        // and a blank serial drops both the serial and the certificate.
        var head = string.IsNullOrWhiteSpace(variant) ? "WELVALIX" : variant.Trim();
        if (string.IsNullOrWhiteSpace(serial)) return head;
        var unit = $"{head}:{serial.Trim()}";
        // A blank certificate id drops only the ".cert" suffix, so the result is "Rev1:001a".
        return string.IsNullOrWhiteSpace(calCertId) ? unit : $"{unit}.{calCertId.Trim()}";
    }
}
