/*
 * Renders live cursor readings for one instrument as a grid with X and Y columns and A, B and Δ
 * rows, plus a slope line underneath. The constructor builds every cell and starts them all as dim
 * dashes. It ties the bus subscription to the control's time in the visual tree. Each cursorState
 * message for this instrument is parsed into a snapshot, and Apply rewrites both columns and the
 * slope line from that snapshot alone. Cell colour carries meaning: white for a value, yellow for
 * a difference, and dim gray with "-" for anything absent or off.
 */
using System;
using System.Globalization;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Core.Comms;
using WELVALIX.Core.UI.Cursors;

namespace WELVALIX.App.Views.Common
{
    /// <summary>
    /// Readout overlay on the Cursors card - six numbers in two columns plus an optional slope line:
    ///
    /// <code>
    /// +-----X------+-----Y------+
    /// | A  12.500  | A  3.000u  |
    /// | B   7.500  | B  1.500u  |
    /// | Δ   5.000  | Δ  1.500u  |
    /// +------------+------------+
    /// </code>
    ///
    /// X AND Y each get their own column with an independent visible / applicable state, and each
    /// one is reported against its own axis. The Δ is the simple difference B - A.
    ///
    /// Updates live off the instrument bus (<c>cursorState</c> messages), parsed with
    /// <see cref="CursorStateMessageBuilder"/> and formatted with <see cref="CursorReadoutFormatter"/>.
    /// Numbers are Consolas at 12pt.
    /// </summary>
    public sealed class CursorsReadoutPill : UserControl
    {
        // Brushes. "Blank" cells use gray rather than disappearing so the column structure stays
        // present even when cursors are off.
        private static readonly IBrush ActiveBrush = Brushes.White;
        private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"));
        // LabelBrush (lighter gray than DimBrush) for row labels and the column headers' "this
        // column is off" state.
        private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#9A9A9A"));
        // Yellow tint for Δ rows - distinguishes "difference" from "cursor coordinate" at a glance.
        private static readonly IBrush DeltaBrush = new SolidColorBrush(Color.Parse("#FFD040"));

        private readonly string _instrumentId;
        private readonly IBus _bus;
        private readonly TextBlock _xa;
        private readonly TextBlock _xb;
        private readonly TextBlock _xd;
        private readonly TextBlock _ya;
        private readonly TextBlock _yb;
        private readonly TextBlock _yd;
        private readonly TextBlock _xHeader;
        private readonly TextBlock _yHeader;
        private readonly TextBlock _slopeSummary;
        private BusConsumer? _consumer;

        /// <summary>
        /// Every TextBlock is created once here; later updates only change Text, Foreground and
        /// IsVisible, never the grid's structure.
        /// </summary>
        public CursorsReadoutPill(string instrumentId, IBus bus)
        {
            _instrumentId = instrumentId;
            _bus = bus;

            _xHeader = MakeHeader("X");
            _yHeader = MakeHeader("Y");
            _xa = MakeNumber();
            _xb = MakeNumber();
            _xd = MakeNumber(isDelta: true);
            _ya = MakeNumber();
            _yb = MakeNumber();
            _yd = MakeNumber(isDelta: true);

            // Slope summary - full-width line beneath the readout grid showing the Δy/Δx ratio when
            // both axes are active. Hidden when either axis is off so a partial cursor doesn't render
            // a misleading slope.
            _slopeSummary = new TextBlock
            {
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = DeltaBrush,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
                IsVisible = false,
            };

            // Column 0 holds the row labels and columns 1 and 2 hold X and Y. Row 0 holds the
            // headers, rows 1 to 3 hold A, B and Δ, and row 4 holds the slope line.
            var grid = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,*"),
                RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto,Auto,Auto"),
                Margin = new Thickness(10, 8),
            };
            // The headers get no SetRow call, so they sit in the default row 0.
            Grid.SetColumn(_xHeader, 1); grid.Children.Add(_xHeader);
            Grid.SetColumn(_yHeader, 2); grid.Children.Add(_yHeader);
            AddRow(grid, row: 1, "A", _xa, _ya);
            AddRow(grid, row: 2, "B", _xb, _yb);
            AddRow(grid, row: 3, "Δ", _xd, _yd, isDelta: true);
            // Slope summary spans all three columns under the grid.
            Grid.SetRow(_slopeSummary, 4);
            Grid.SetColumn(_slopeSummary, 0);
            Grid.SetColumnSpan(_slopeSummary, 3);
            grid.Children.Add(_slopeSummary);
            Content = grid;
            ApplyOff();                // start as all "-" until the first state arrives

            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        /// <summary>Axis-column header - "X" / "Y", dim+lighter than the data.</summary>
        private static TextBlock MakeHeader(string axis) => new TextBlock
        {
            Text = axis, FontSize = 11, FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = LabelBrush, Margin = new Thickness(8, 0, 0, 4),
        };

        /// <summary>Data cell. Deltas get the yellow Δ tint so they read distinctly from a raw cursor value.</summary>
        private static TextBlock MakeNumber(bool isDelta = false) => new TextBlock
        {
            FontSize = 12, FontFamily = new FontFamily("Consolas"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Foreground = isDelta ? DeltaBrush : ActiveBrush,
            Margin = new Thickness(8, 0, 0, 0),
        };

        /// <summary>
        /// Puts the label in column 0 and the given X and Y cells in columns 1 and 2 of one row;
        /// for the Δ row the label is yellow and semibold.
        /// </summary>
        private static void AddRow(Grid g, int row, string label, TextBlock x, TextBlock y, bool isDelta = false)
        {
            var rowLabel = new TextBlock
            {
                Text = label, FontSize = 12,
                Foreground = isDelta ? DeltaBrush : LabelBrush,
                FontWeight = isDelta ? FontWeight.SemiBold : FontWeight.Normal,
            };
            Grid.SetRow(rowLabel, row); Grid.SetColumn(rowLabel, 0); g.Children.Add(rowLabel);
            Grid.SetRow(x, row); Grid.SetColumn(x, 1); g.Children.Add(x);
            Grid.SetRow(y, row); Grid.SetColumn(y, 2); g.Children.Add(y);
        }

        /// <summary>
        /// Headers are not touched here; they keep the LabelBrush set by MakeHeader until a
        /// snapshot arrives.
        /// </summary>
        private void ApplyOff()
        {
            string dashA, dashB, dashD;
            dashA = dashB = dashD = "-";
            _xa.Text = dashA; _xb.Text = dashB; _xd.Text = dashD;
            _ya.Text = dashA; _yb.Text = dashB; _yd.Text = dashD;
            _xa.Foreground = _xb.Foreground = _xd.Foreground = DimBrush;
            _ya.Foreground = _yb.Foreground = _yd.Foreground = DimBrush;
            _slopeSummary.IsVisible = false;
        }

        private void Subscribe()
        {
            if (_consumer != null) return;
            // The context current at attach time is passed to the bus together with the consumer.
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
            // Other message types are ignored, and if a cursorState message fails to parse the
            // display keeps its previous values.
            if (message.Type != "cursorState") return;
            if (!CursorStateMessageBuilder.TryParse(message.Fields, out var snap)) return;
            Apply(snap);
        }

        /// <summary>
        /// Each column depends only on its own Show flag and values, so X can show numbers while Y
        /// shows dashes.
        /// </summary>
        private void Apply(CursorStateSnapshot snap)
        {
            // X column - independent applicability.
            if (snap.ShowX)
            {
                ApplyCell(_xa, snap.Xa, snap.XAxis);
                ApplyCell(_xb, snap.Xb, snap.XAxis);
                // Δ is B − A and needs both cursors placed: for example Xa 7.5 and Xb 12.5 give 5,
                // while swapping them gives −5. With only one cursor placed the Δ cell shows "-".
                if (snap.Xa is double xa && snap.Xb is double xb)
                    ApplyCell(_xd, xb - xa, snap.XAxis, isDelta: true);
                else
                    ClearCell(_xd);
                // A white header marks the column as active; LabelBrush marks it as off.
                _xHeader.Foreground = ActiveBrush;
            }
            else
            {
                ClearCell(_xa); ClearCell(_xb); ClearCell(_xd);
                _xHeader.Foreground = LabelBrush;
            }

            // Y column - independent applicability, gated on ShowY.
            if (snap.ShowY)
            {
                ApplyCell(_ya, snap.Ya, snap.YAxis);
                ApplyCell(_yb, snap.Yb, snap.YAxis);
                if (snap.Ya is double ya && snap.Yb is double yb)
                    ApplyCell(_yd, yb - ya, snap.YAxis, isDelta: true);
                else
                    ClearCell(_yd);
                _yHeader.Foreground = ActiveBrush;
            }
            else
            {
                ClearCell(_ya); ClearCell(_yb); ClearCell(_yd);
                _yHeader.Foreground = LabelBrush;
            }

            // Slope summary - when both axes are on AND both cursors are placed AND ΔX is nonzero,
            // carry the Δy/Δx ratio. Else hidden.
            if (snap.ShowX && snap.ShowY
                && snap.Xa is double xa0 && snap.Xb is double xb0
                && snap.Ya is double ya0 && snap.Yb is double yb0
                && (xb0 - xa0) != 0)
            {
                // Both axes must be shown, all four values present and ΔX non-zero, which keeps
                // the ratio finite. For example, Xa 2, Xb 7, Ya 3 and Yb 1.5 give dx 5, dy −1.5
                // and a slope of −0.3.
                double dx = xb0 - xa0, dy = yb0 - ya0;
                // The unit-aware FormatSlope is used only when both axes are known; otherwise the
                // raw ratio goes through Fmt, so the example above reads "ΔY/ΔX = -0.3".
                _slopeSummary.Text = snap.XAxis is CursorAxis xAxis && snap.YAxis is CursorAxis yAxis
                    ? "ΔY/ΔX = " + CursorReadoutFormatter.FormatSlope(dy / dx, yAxis.BaseUnit, xAxis.BaseUnit)
                    : "ΔY/ΔX = " + Fmt(dy / dx);
                _slopeSummary.IsVisible = true;
            }
            else
            {
                _slopeSummary.IsVisible = false;
            }
        }

        /// <summary>Apply the value formatter; if no axis is known fall back to a raw format. Used for both axes.</summary>
        private static void ApplyCell(TextBlock t, double? v, CursorAxis? axis, bool isDelta = false)
        {
            // A missing value falls back to the dim dash, the same as an axis that is off.
            if (v is null) { ClearCell(t); return; }
            t.Text = Format(v.Value, axis);
            // The colour is reset on every write because an earlier ClearCell may have left the
            // cell dim.
            t.Foreground = isDelta ? DeltaBrush : ActiveBrush;
        }

        /// <summary>
        /// Without axis metadata the value is printed raw, with no unit or prefix.
        /// </summary>
        private static string Format(double v, CursorAxis? axis)
            => axis is CursorAxis a
                ? CursorReadoutFormatter.Format(v, a.Type, a.BaseUnit, a.UnitMode, a.LockedPrefix)
                : Fmt(v);

        private static void ClearCell(TextBlock t)
        {
            t.Text = "-";
            t.Foreground = DimBrush;
        }

        /// <summary>
        /// Up to three decimals, trailing zeros dropped, invariant culture: 1.23456 gives "1.235"
        /// and 5.0 gives "5".
        /// </summary>
        private static string Fmt(double v)
            => v.ToString("0.###", CultureInfo.InvariantCulture);

        internal void HandleMessageForTests(WelvalixMessage message) => OnBusMessage(message);
        /// <summary>
        /// These test seams produce strings such as "X 7.5 12.5 5", or "X - - -" when the column is
        /// off.
        /// </summary>
        internal string XSummaryForTests => $"X {_xa.Text} {_xb.Text} {_xd.Text}";
        internal string YSummaryForTests => $"Y {_ya.Text} {_yb.Text} {_yd.Text}";
        /// <summary>
        /// Returns "" while the slope line is hidden, even if it still holds text from an earlier
        /// snapshot.
        /// </summary>
        internal string SlopeSummaryForTests => _slopeSummary.IsVisible ? _slopeSummary.Text ?? "" : "";

        private sealed class BusConsumer : IMessageConsumer
        {
            private readonly string _src;
            private readonly Action<WelvalixMessage> _on;
            public BusConsumer(string src, Action<WelvalixMessage> on) { _src = src; _on = on; }
            public void OnMessage(WelvalixMessage message)
            {
                // The source check ignores case, and any exception thrown by the handler is
                // swallowed here.
                if (!string.Equals(message.Src, _src, StringComparison.OrdinalIgnoreCase)) return;
                try { _on(message); } catch { }
            }
        }
    }
}
