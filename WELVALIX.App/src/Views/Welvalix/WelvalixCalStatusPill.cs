/*
 * Shows the session's latest calibration status as a header pill: a fixed CAL label beside a state
 * text, both dim until a first status arrives. The control listens to the session's
 * CalStatusChanged event only while it is in the visual tree. It attaches on AttachedToVisualTree
 * and detaches on DetachedFromVisualTree, so a removed pill leaves no handler on the session. Each
 * non-empty status is stored in LastStatus, written into the state text, and turns both texts
 * white. Nothing in the control turns them back to dim.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.App.Welvalix;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Cal-status pill that renders the latest status reported by the session's
    /// <c>CalStatusChanged</c> event. Subscribes while attached to the visual tree.
    /// </summary>
    public sealed class WelvalixCalStatusPill : UserControl
    {
        private static readonly IBrush ActiveBrush = Brushes.White;
        private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"), 1.0);

        private readonly WelvalixSession _session;
        private readonly TextBlock _title;
        private readonly TextBlock _state;
        /// <summary>
        /// Holds the delegate actually added to the session event. Non-null means subscribed, and
        /// the same instance is used later to remove it.
        /// </summary>
        private Action<string>? _onCalStatus;
        /// <summary>
        /// Starts empty and keeps the last non-empty status, even after the pill is detached.
        /// </summary>
        public string LastStatus { get; private set; } = "";

        public WelvalixCalStatusPill(WelvalixSession session)
        {
            _session = session;
            _title = new TextBlock { Text = "CAL", FontSize = 11, FontWeight = FontWeight.SemiBold,
                                     FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center,
                                     Foreground = DimBrush };
            _state = new TextBlock { Text = "-", FontSize = 11,
                                     FontFamily = new FontFamily("Consolas"), VerticalAlignment = VerticalAlignment.Center,
                                     Foreground = DimBrush };
            var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Spacing = 6 };
            panel.Children.Add(_title);
            panel.Children.Add(_state);
            Padding = new Thickness(8, 0);
            Content = panel;

            // Subscribing on attach rather than in the constructor means the session's event only
            // references pills that are currently shown.
            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        private void Subscribe()
        {
            // Guards against a second attach adding the handler twice, which would run
            // ApplyCalStatus twice per event.
            if (_onCalStatus != null) return;
            _onCalStatus = ApplyCalStatus;
            _session.CalStatusChanged += _onCalStatus;
        }

        private void Unsubscribe()
        {
            if (_onCalStatus == null) return;
            _session.CalStatusChanged -= _onCalStatus;
            _onCalStatus = null;
        }

        /// <summary>
        /// Shows a non-empty <c>CalStatusChanged</c> status and switches the pill
        /// to the active brush. Empty statuses are ignored.
        /// </summary>
        public void ApplyCalStatus(string status)
        {
            // Null or empty reports leave the previous text and colours in place, so the pill
            // never falls back to the dash.
            if (string.IsNullOrEmpty(status)) return;
            LastStatus = status;
            _state.Text = status;
            _state.Foreground = ActiveBrush;
            _title.Foreground = ActiveBrush;
        }
    }
}
