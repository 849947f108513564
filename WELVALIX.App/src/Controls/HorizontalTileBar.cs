/*
 * Lays out visible child tiles in a single row of fixed-width slots. Measure collects each visible
 * child's span and bias, picks a column count from the available width, asks TileGridLayout for
 * placements, and caches them in a per-child array that Arrange turns into pixel rectangles.
 * Arrange relies on that cache, so it must follow a measure pass over the same children. Hidden
 * children keep a zero-width placeholder entry so that array index always equals child index.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Controls;

/// <summary>
/// Horizontal tile-grid container — slot pitch fixed by the SlotWidth/SlotHeight properties. Visible
/// children are placed by <see cref="TileGridLayout"/> along the horizontal axis, each claiming
/// <see cref="TileSpanProperty"/> slot columns.
/// </summary>
public class HorizontalTileBar : Panel
{
    /// <summary>
    /// Pixel width of one slot column; every tile's x position and width are whole multiples of it.
    /// </summary>
    public static readonly StyledProperty<double> SlotWidthProperty =
        AvaloniaProperty.Register<HorizontalTileBar, double>(nameof(SlotWidth), 18);

    public static readonly StyledProperty<double> SlotHeightProperty =
        AvaloniaProperty.Register<HorizontalTileBar, double>(nameof(SlotHeight), 72);

    /// <summary>How many slot columns a child claims. Default 4. Read by the placement engine and
    /// translated to a pixel width of SlotWidth × span at arrange time.</summary>
    public static readonly AttachedProperty<int> TileSpanProperty =
        AvaloniaProperty.RegisterAttached<HorizontalTileBar, Control, int>("TileSpan", 4);

    /// <summary>Placement bias hint, forwarded to the layout engine.</summary>
    public static readonly AttachedProperty<TileBias> TileBiasProperty =
        AvaloniaProperty.RegisterAttached<HorizontalTileBar, Control, TileBias>("TileBias", TileBias.None);

    /// <summary>
    /// Hidden = "no place" — zero position and zero span. Given to children that are not visible.
    /// </summary>
    private static readonly TilePosition Hidden = new(0, 0, 0);

    static HorizontalTileBar()
    {
        // Changing the slot size re-runs this panel's measure, and changing a child's span or bias
        // re-runs its parent's measure, so the grid is recomputed when a tile is resized.
        AffectsMeasure<HorizontalTileBar>(SlotWidthProperty, SlotHeightProperty);
        AffectsParentMeasure<HorizontalTileBar>(TileSpanProperty, TileBiasProperty);
    }

    public double SlotWidth
    {
        get => GetValue(SlotWidthProperty);
        set => SetValue(SlotWidthProperty, value);
    }

    public double SlotHeight
    {
        get => GetValue(SlotHeightProperty);
        set => SetValue(SlotHeightProperty, value);
    }

    public static int GetTileSpan(Control c) => c.GetValue(TileSpanProperty);
    public static void SetTileSpan(Control c, int v) => c.SetValue(TileSpanProperty, v);

    public static TileBias GetTileBias(Control c) => c.GetValue(TileBiasProperty);
    public static void SetTileBias(Control c, TileBias v) => c.SetValue(TileBiasProperty, v);

    private TilePosition[] _positions = Array.Empty<TilePosition>();

    protected override Size MeasureOverride(Size availableSize)
    {
        int n = Children.Count;
        if (n == 0)
        {
            _positions = Array.Empty<TilePosition>();
            return new Size(0, SlotHeight);
        }

        var indices    = new List<int>(n);
        var sizes      = new List<TileSize>(n);
        var biases     = new List<TileBias>(n);
        for (int i = 0; i < n; i++)
        {
            var child = Children[i];
            // Invisible children are left out of the placement input, so they take no columns.
            if (child is null || !child.IsVisible) continue;
            indices.Add(i);
            // A span of zero or less is raised to one column, and each tile is one slot row tall.
            sizes.Add(new TileSize(Math.Max(1, GetTileSpan(child)), 1));
            biases.Add(GetTileBias(child));
        }

        int cols;
        // A width of zero or less is treated like unbounded space. Example: visible spans of 4, 4
        // and 2 give 10 columns and a desired width of 180 at the default slot width.
        if (double.IsInfinity(availableSize.Width) || availableSize.Width <= 0)
        {
            // Unbounded — sum the spans (with a floor of 1 so an empty visible list still yields a sane 1-col result).
            cols = 0;
            foreach (var s in sizes) cols += s.Cols;
            if (cols < 1) cols = 1;
        }
        else
        {
            // Only whole slots count. Example: 200 px available with 18 px slots gives (int)11.1 =
            // 11 columns and a desired width of 198.
            cols = Math.Max(1, (int)(availableSize.Width / SlotWidth));
        }

        var positions = TileGridLayout.Compute(sizes, cols, TileAxis.Horizontal, biases);

        var arr = new TilePosition[n];
        for (int i = 0; i < n; i++) arr[i] = Hidden;
        // The k-th placement belongs to the k-th visible child, so it is written back at that
        // child's original index.
        for (int k = 0; k < indices.Count; k++) arr[indices[k]] = positions[k];
        _positions = arr;

        for (int i = 0; i < n; i++)
        {
            var p = arr[i];
            // Hidden children are measured at zero width.
            Children[i].Measure(new Size(p.SpanCols * SlotWidth, SlotHeight));
        }

        return new Size(cols * SlotWidth, SlotHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int n = Children.Count;
        // Nothing is arranged when the cached placements no longer match the child count.
        if (n == 0 || _positions.Length != n) return finalSize;
        for (int i = 0; i < n; i++)
        {
            var p = _positions[i];
            // Column and span are converted to pixels by the slot width, and every tile sits at
            // the top with the full slot height. Example: column 4, span 4 and 18 px slots give x
            // 72 and width 72.
            var rect = new Rect(p.Col * SlotWidth, 0, p.SpanCols * SlotWidth, SlotHeight);
            Children[i].Arrange(rect);
        }
        return finalSize;
    }
}
