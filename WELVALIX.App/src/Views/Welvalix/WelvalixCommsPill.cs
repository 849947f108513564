/*
 * Shows link throughput as a COMMS label with TX and RX rates in kB/s. The pill is white while the
 * last config reply said connected and dim otherwise. Attaching to the visual tree hooks the
 * session's stats and config-reply events, starts the session's comms polling with an argument of
 * 1000, and requests a snapshot. Detaching unhooks both events and stops polling. Stats and
 * replies each update their own stored values and then call the same Repaint, so the text and
 * colour always reflect both latest inputs together.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.Manager;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Live comms-throughput pill that renders TX / RX kB/s from
    /// <see cref="WelvalixSession.CommsStatsChanged"/>.
    ///
    /// <para>
    /// While attached to the visual tree the pill starts the session's comms
    /// polling and requests a snapshot so the current state renders without
    /// waiting for the next poll; detaching stops the polling.
    /// </para>
    /// </summary>
    public sealed class WelvalixCommsPill : UserControl
    {
        private static readonly IBrush ActiveBrush = Brushes.White;
        private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"), 1.0);

        private readonly WelvalixSession _session;
        private readonly TextBlock _title;
        private readonly TextBlock _txLine;
        private readonly TextBlock _rxLine;
        /// <summary>
        /// These delegate fields double as the subscribed flag. Only _onStats gates Subscribe, and
        /// each field is cleared right after its own removal.
        /// </summary>
        private Action<WelvalixCommsStats>? _onStats;
        private Action<WelvalixConfigReply>? _onReply;

        /// <summary>The latest TX kB/s value rendered.</summary>
        public double LastTxKBs { get; private set; }

        /// <summary>The latest RX kB/s value rendered.</summary>
        public double LastRxKBs { get; private set; }

        /// <summary>True when the last <c>ConfigReplyReceived</c> indicated a connected device.
        /// Switches the pill between white (connected) and dim (offline).</summary>
        public bool IsConnectedView { get; private set; }

        public WelvalixCommsPill(WelvalixSession session)
        {
            _session = session;

            _title = MakeLine("COMMS", semibold: true);
            // The TX line carries no unit of its own; the single kB/s suffix on the RX line covers
            // both, and Repaint keeps that format.
            _txLine = MakeLine("TX 0.0", semibold: false);
            _rxLine = MakeLine("RX 0.0 kB/s", semibold: false);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 8 };
            panel.Children.Add(_title);
            panel.Children.Add(_txLine);
            panel.Children.Add(_rxLine);
            Padding = new Thickness(8, 0);
            Content = panel;

            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        private static TextBlock MakeLine(string text, bool semibold)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11,
                FontWeight = semibold ? FontWeight.SemiBold : FontWeight.Normal,
                FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = DimBrush,
            };
        }

        private void Subscribe()
        {
            if (_onStats != null) return; // already attached
            _onStats = ApplyStats;
            _onReply = ApplyReply;
            _session.CommsStatsChanged += _onStats;
            _session.ConfigReplyReceived += _onReply;
            // Handlers are added before polling starts and before the snapshot is requested, so
            // the first results after attach reach this pill.
            _session.StartCommsPolling(1000);
            _session.RequestSnapshot();
        }

        private void Unsubscribe()
        {
            if (_onStats != null)
            {
                _session.CommsStatsChanged -= _onStats;
                _onStats = null;
            }
            if (_onReply != null)
            {
                _session.ConfigReplyReceived -= _onReply;
                _onReply = null;
            }
            // Polling is stopped on every detach, even when no handlers were recorded.
            _session.StopCommsPolling();
        }

        /// <summary>
        /// Applies a <c>CommsStatsChanged</c> value and re-renders the TX / RX lines.
        /// </summary>
        public void ApplyStats(WelvalixCommsStats stats)
        {
            LastTxKBs = stats.TxKBs;
            LastRxKBs = stats.RxKBs;
            Repaint();
        }

        /// <summary>
        /// Captures the latest <c>ConfigReplyReceived.IsConnected</c> into
        /// <see cref="IsConnectedView"/> and re-paints so the pill switches between
        /// connected-white and offline-dim.
        /// </summary>
        public void ApplyReply(WelvalixConfigReply reply)
        {
            // IsConnectedView starts false, so any rates shown before the first reply stay dim.
            IsConnectedView = reply.IsConnected;
            Repaint();
        }

        /// <summary>
        /// Re-renders all lines from the most recent <see cref="LastTxKBs"/> /
        /// <see cref="LastRxKBs"/> readback. Foreground brush follows
        /// <see cref="IsConnectedView"/> (white when connected, dim when offline).
        /// </summary>
        private void Repaint()
        {
            // One brush is shared by all three texts, so a stats update that arrives while offline
            // still paints dim.
            var brush = IsConnectedView ? ActiveBrush : DimBrush;
            _title.Foreground = brush;
            _txLine.Foreground = brush;
            _rxLine.Foreground = brush;
            // The 0.0 format rounds to one decimal using the current culture's separator: 12.345
            // renders as TX 12.3, and 0.04 as RX 0.0 kB/s.
            _txLine.Text = $"TX {LastTxKBs:0.0}";
            _rxLine.Text = $"RX {LastRxKBs:0.0} kB/s";
        }
    }
}
