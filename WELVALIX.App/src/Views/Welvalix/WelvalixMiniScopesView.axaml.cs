/*
 * Builds a square grid of small plots, one per cell that WelvalixMiniScopeCells.ForSelection returns
 * for the current plan, selected pin and display preference, and gives each cell its caption,
 * border band and traces. Refresh reads the three stores, rebuilds the grid only when the cell
 * count changes, and then applies the cell contents. While the view is attached to the visual
 * tree, Changed events from the stores post Refresh to the UI thread. The lists _scopes, _labels,
 * _squares and _cellPinUids share one index per cell, in the same order as GridHost.Children. Cell
 * size is recomputed on layout passes from the grid's bounds and its row and column counts.
 */
using System;
using System.Collections.Generic;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Core.UI.Welvalix;
using WELVALIX.Instrument.TestPlan;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// The live mini-scopes view: a grid of small read-only WelvalixPlot mirrors of the main scope,
/// one cell per pin, each captioned with the pin's display name and showing its own traces.
/// </summary>
public partial class WelvalixMiniScopesView : UserControl
{
    /// <summary>
    /// CellMargin goes to WelvalixMiniScopeGrid.CellSide as the spacing around each cell, and
    /// PresentBorder is the thickness of the band drawn on cells whose IsPresent is set.
    /// </summary>
    private const double CellMargin = 2;
    private const double PresentBorder = 3;
    private readonly string _instrumentId;

    private readonly IBrush _presentBrush = PillPalette.Brush("WelvalixGreen");

    private readonly List<WelvalixPlot> _scopes = new();
    private readonly List<TextBlock> _labels = new();
    private readonly List<Border> _squares = new();
    private readonly List<string> _cellPinUids = new();   // cell index -> pin uid ("" = no cell there).
    private int _rows = 1;
    private int _cols = 1;
    /// <summary>
    /// Starting at -1 means the first positive side always differs by more than the 0.5 threshold,
    /// so the first real resize is never skipped.
    /// </summary>
    private double _lastSide = -1;
    /// <summary>
    /// These delegates are kept so that OnDetached unsubscribes the same instances it subscribed;
    /// they are null while the view is detached.
    /// </summary>
    private Action? _onPrefChanged;
    private Action<string>? _onStoresChanged;

    /// <summary>Number of mini-scope cells currently built (tests read this).</summary>
    public int ScopeCount { get; private set; }

    /// <summary>The live mini-scope WelvalixPlots, in cell order (tests read their trace/range state).</summary>
    public IReadOnlyList<WelvalixPlot> Scopes => _scopes;

    public WelvalixMiniScopesView(string instrumentId)
    {
        _instrumentId = instrumentId;
        InitializeComponent();

        // Resize on every layout pass (which runs AFTER Arrange), not on SizeChanged: the grid can
        // report its final arranged bounds without a SizeChanged that reaches a handler AXAML-attached
        // at construction time, leaving the cells at the un-arranged fallback size. Only re-sizes when
        // the side actually changes.
        GridHost.LayoutUpdated += (_, _) => ResizeCells();

        // Building the cells here fills ScopeCount and Scopes even before the view is attached.
        Refresh();

        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
    }

    private void OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Post queues Refresh on the UI thread, so the controls are only touched there, whichever
        // thread raised the event.
        _onPrefChanged = () => Dispatcher.UIThread.Post(Refresh);
        WelvalixMiniScopePrefStore.Instance.Changed += _onPrefChanged;
        _onStoresChanged = id =>
        {
            // The stores are shared by instrument id, so events for other ids are ignored; the
            // comparison ignores case, so "WELVALIX" also matches.
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(Refresh);
        };
        WelvalixPlanStore.Instance.Changed += _onStoresChanged;
        WelvalixPinSelectionStore.Instance.Changed += _onStoresChanged;
        Refresh();  // Catch anything that changed while detached.
    }

    private void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // The null checks make a detach without an earlier attach, or a second detach, do nothing.
        if (_onPrefChanged is not null)
        {
            WelvalixMiniScopePrefStore.Instance.Changed -= _onPrefChanged;
            _onPrefChanged = null;
        }
        if (_onStoresChanged is not null)
        {
            WelvalixPlanStore.Instance.Changed -= _onStoresChanged;
            WelvalixPinSelectionStore.Instance.Changed -= _onStoresChanged;
            _onStoresChanged = null;
        }
    }

    private void Refresh()
    {
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var selectedUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
        var cells = WelvalixMiniScopeCells.ForSelection(plan, selectedUid,
            WelvalixMiniScopePrefStore.Instance.Mode, WelvalixMiniScopePrefStore.Instance.MaxCells);
        // With no cells, for example an empty plan, the view still shows two blank cells rather
        // than an empty grid.
        int desired = cells.Count > 0 ? cells.Count : 2;

        // Rebuilding only when the count changes keeps the existing WelvalixPlot instances when only
        // the contents change, such as a new selection with the same number of cells.
        if (desired != ScopeCount) RebuildGrid(desired);
        ApplyCells(cells);
    }

    /// <summary>
    /// (Re)build the grid: one square Border wrapping an WelvalixPlot mirror and its caption per cell.
    /// </summary>
    private void RebuildGrid(int count)
    {
        // The rows and columns are kept in _rows and _cols, because ResizeCells needs them on
        // every later layout pass.
        var (rows, cols) = WelvalixMiniScopeGrid.Arrange(count);
        _rows = rows;
        _cols = cols;
        GridHost.Rows = rows;
        GridHost.Columns = cols;
        GridHost.Children.Clear();
        _scopes.Clear();
        _labels.Clear();
        _squares.Clear();
        _cellPinUids.Clear();

        for (int i = 0; i < count; i++)
        {
            var scope = new WelvalixPlot();
            ConfigureMiniScope(scope);

            var label = new TextBlock
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Thickness(4, 2, 0, 0),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                IsHitTestVisible = false,
                IsVisible = false,
            };

            var inner = new Grid();
            inner.Children.Add(scope);
            inner.Children.Add(label);

            // The square is the click target and holds the selection band.
            var square = new Border
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                BorderBrush = _presentBrush,
                BorderThickness = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = inner,
            };
            // Per-cell pointer handler, also for events already handled by the plot.
            // No Handled - other handlers (e.g. the dashboard gesture wiring) must still see the press.
            // _cellPinUids mirrors GridHost.Children 1:1, so the cell's index looks up its pin uid later.
            int cellIndex = _scopes.Count;
            // cellIndex is a fresh variable in each iteration, so each lambda captures its own
            // cell's index and not the loop's final value.
            square.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, (_, _) => OnCellClicked(cellIndex),
                RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);

            GridHost.Children.Add(square);
            _scopes.Add(scope);
            _labels.Add(label);
            _squares.Add(square);
            _cellPinUids.Add("");
        }

        ScopeCount = count;
        _lastSide = -1; // Force a resize pass at the new grid size.
        ResizeCells();
    }

    private void ApplyCells(IReadOnlyList<WelvalixMiniScopeCells.Cell> cells)
    {
        for (int i = 0; i < _labels.Count; i++)
        {
            // Slots past the end of cells, which occur only in the two-cell fallback, and empty
            // cells are both reset below.
            if (i < cells.Count && !cells[i].IsEmpty)
            {
                _labels[i].Text = cells[i].Label;
                // Color.Parse throws on text it cannot parse, so ColourHex must hold a colour
                // string.
                _labels[i].Foreground = new SolidColorBrush(Color.Parse(cells[i].ColourHex));
                _labels[i].IsVisible = true;
                _squares[i].BorderThickness = cells[i].IsPresent ? new Thickness(PresentBorder) : new Thickness(0);
                _cellPinUids[i] = cells[i].PinUid;   // "" -> no pin here -> a click on this cell no-ops.
                DrawCellTraces(_scopes[i], cells[i]);
            }
            else
            {
                _labels[i].Text = "";
                _labels[i].IsVisible = false;
                _squares[i].BorderThickness = new Thickness(0);
                _cellPinUids[i] = "";
                _scopes[i].Clear();                // Keep no stale traces in an unused cell.
                _scopes[i].InvalidateVisual();
            }
        }
    }

    /// <summary>A click on a mini-scope cell selects that cell's pin.</summary>
    private void OnCellClicked(int index)
    {
        // The range check covers any index that falls outside the current list.
        if (index < 0 || index >= _cellPinUids.Count) return;
        var uid = _cellPinUids[index];
        // The selection goes through the shared store, so other views of the same instrument see
        // it as well.
        if (!string.IsNullOrEmpty(uid)) WelvalixPinSelectionStore.Instance.Set(_instrumentId, uid);
    }

    /// <summary>
    /// Draw the cell's golden and DUT traces as closed loops, over the cell's own axis range
    /// when it has one.
    /// </summary>
    private static void DrawCellTraces(WelvalixPlot scope, WelvalixMiniScopeCells.Cell cell)
    {
        // The range is applied only when both values are positive; otherwise the plot keeps the
        // range it already had. Example: 10 V and 1000 Ω give X from -10 to 10 and Y from -0.01 to
        // 0.01.
        if (cell.AxisVoltageV > 0 && cell.AxisResistanceOhms > 0)
        {
            double yLimit = cell.AxisVoltageV / cell.AxisResistanceOhms;
            scope.XMin = -cell.AxisVoltageV;
            scope.XMax = cell.AxisVoltageV;
            scope.YMin = -yLimit;
            scope.YMax = yLimit;
        }
        // Clearing after the range is set makes each redraw start with only this cell's two
        // traces.
        scope.Clear();
        AddClosedLoop(scope, cell.GoldenV, cell.GoldenI, WelvalixScopeView.GoldenTraceColour);
        AddClosedLoop(scope, cell.DutV, cell.DutI, WelvalixScopeView.DutTraceColour);
        scope.InvalidateVisual();
    }

    private static void AddClosedLoop(WelvalixPlot scope, double[]? v, double[]? i, Color colour)
    {
        if (v is null || i is null || v.Length < 2 || v.Length != i.Length) return;
        // Append the first point at the end so each waveform is drawn closed.
        var vClosed = new double[v.Length + 1];
        var iClosed = new double[i.Length + 1];
        Array.Copy(v, vClosed, v.Length);
        Array.Copy(i, iClosed, i.Length);
        // Example: v = {1, 2, 3} becomes {1, 2, 3, 1}, and i is extended the same way, so the
        // pairs stay aligned.
        vClosed[v.Length] = v[0];
        iClosed[i.Length] = i[0];
        scope.AddTrace(vClosed, iClosed, colour, 1f);
    }

    private void ResizeCells()
    {
        // Before arrange the bounds are zero, so CellSide gives no positive side and nothing
        // changes.
        var b = GridHost.Bounds;
        double side = WelvalixMiniScopeGrid.CellSide(b.Width, b.Height, _rows, _cols, CellMargin);
        // Setting Width and Height causes another layout pass and another LayoutUpdated; the 0.5
        // threshold ends that cycle once the side settles.
        if (side <= 0 || Math.Abs(side - _lastSide) < .5) return; // Unarranged, or no actual change.
        _lastSide = side;
        foreach (var s in _squares)
        {
            // Every square gets the same side, so the cells stay square and equal in size whatever
            // the grid's aspect ratio.
            s.Width = side;
            s.Height = side;
        }
    }

    /// <summary>
    /// One mini-scope: the main scope's configuration (<see cref="WelvalixScopeView.ConfigureScope"/>)
    /// without minor grid lines, title box and watermarks.
    /// </summary>
    private static void ConfigureMiniScope(WelvalixPlot scope)
    {
        // The overrides come after ConfigureScope, so they take precedence over anything it sets.
        WelvalixScopeView.ConfigureScope(scope);
        scope.MinorPerMajor = 0;
        scope.ShowTitleBox = false;
        scope.WatermarkImage = null;
        scope.WatermarkPlusImage = null;
    }
}
