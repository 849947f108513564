/*
 * Shows an instrument's calibration status as a small pill and keeps it current from bus messages.
 * The control subscribes to the bus when it is attached to the visual tree and unsubscribes when
 * detached. Messages pass through a private consumer that keeps only this instrument's traffic.
 * OnBusMessage then updates the state text, the colours and the certificate id. The pill starts
 * dim with "-" and turns white once a calStatus message carries a non-empty state.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Core.Comms;

namespace WELVALIX.App.Views.Common
{
    /// <summary>
    /// The cal-download state pill: a plain "CAL" caption, then the state text, then the
    /// cal-cert id (hidden while none is reported). Consolas at 11pt.
    /// Updates live off the instrument bus.
    /// </summary>
    public sealed class CalStatusPill : UserControl
    {
        private readonly string _instrumentId;
        private readonly IBus _bus;
        private readonly TextBlock _title;
        private readonly TextBlock _state;
        private readonly TextBlock _cert;
        private BusConsumer? _consumer;
        private bool _hasState;

        /// <summary>The state text ("-" until the first message) - test seam.</summary>
        public string StateText => _state.Text ?? "";

        /// <summary>The cal-cert text (empty while hidden) - test seam.</summary>
        public string CertText => _cert.IsVisible ? (_cert.Text ?? "") : "";

        /// <summary>
        /// The pill starts with the title and state dim, the state text "-" and the cert hidden;
        /// only OnBusMessage changes that.
        /// </summary>
        public CalStatusPill(string instrumentId, IBus bus)
        {
            _instrumentId = instrumentId;
            _bus = bus;
            _title = new TextBlock { Text = "CAL", FontSize = 11, FontWeight = FontWeight.SemiBold,
                FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center,
                Foreground = DimBrush };
            _state = new TextBlock { Text = "-", FontSize = 11, FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center, Foreground = DimBrush };
            _cert = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"),
                VerticalAlignment = VerticalAlignment.Center, Foreground = CertBrush, IsVisible = false };

            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6 };
            stack.Children.Add(_title);
            stack.Children.Add(_state);
            stack.Children.Add(_cert);
            Padding = new Thickness(8, 0);
            Content = stack;

            // Subscribing on attach and unsubscribing on detach ties the bus subscription to the
            // pill's time on screen; the _consumer guards make repeated attaches or detaches do
            // nothing.
            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        private void Subscribe()
        {
            if (_consumer != null) return;
            // The context current at attach time is handed to the bus along with the consumer.
            var sync = SynchronizationContext.Current;
            _consumer = new BusConsumer(_instrumentId, OnBusMessage);
            _bus.Subscribe(_instrumentId, _consumer, sync);
        }

        private void Unsubscribe()
        {
            if (_consumer == null) return;
            _bus.Unsubscribe(_consumer);
            _consumer = null;
        }

        private void OnBusMessage(WelvalixMessage message)
        {
            if (message.Type != "calStatus") return;
            // A missing field or a non-string value both become "", so the checks below treat them
            // the same way.
            string state = message.Fields.TryGetValue("message", out var s) ? s as string ?? "" : "";
            string cert = message.Fields.TryGetValue("lastDownloadedCalCertId", out var c) ? c as string ?? "" : "";
            // An empty state leaves the earlier text and white colours in place, so once lit the
            // pill never returns to "-" or dim.
            if (!string.IsNullOrEmpty(state))
            {
                _state.Text = state;
                _state.Foreground = ActiveBrush;
                _title.Foreground = ActiveBrush;
                _hasState = true;
            }
            // Unlike the state, the cert is not sticky: any calStatus message without a cert id
            // hides it again.
            if (!string.IsNullOrEmpty(cert))
            {
                _cert.Text = cert;
                _cert.IsVisible = true;
            }
            else
            {
                _cert.IsVisible = false;
            }
        }

        internal void HandleMessageForTests(WelvalixMessage message) => OnBusMessage(message);

        private static readonly IBrush ActiveBrush = Brushes.White;
        private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"));
        private static readonly IBrush CertBrush = new SolidColorBrush(Color.Parse("#999999"));

        private sealed class BusConsumer : IMessageConsumer
        {
            private readonly string _src;
            private readonly Action<WelvalixMessage> _on;
            public BusConsumer(string src, Action<WelvalixMessage> on) { _src = src; _on = on; }
            public void OnMessage(WelvalixMessage message)
            {
                // Source ids are compared ignoring case, so messages from other instruments never
                // reach OnBusMessage.
                if (!string.Equals(message.Src, _src, StringComparison.OrdinalIgnoreCase)) return;
                try { _on(message); } catch { /* one consumer must not stop the others */ }
            }
        }
    }
}
