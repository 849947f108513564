/*
 * Renders a results matrix as a row of column titles above one Grid per body row, all built from
 * one column definition string so titles and values line up. Configure sets the value width, font
 * size and whether the three leading columns (index, swatch, label) appear. Those settings are
 * read only while rebuilding, so Configure must come before SetMatrix. SetMatrix clears and
 * recreates every cell and attaches per-row pointer handlers for hover highlighting, so each call
 * replaces all earlier content.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.Core.UI.Cursors;

namespace WELVALIX.App.Controls;

/// <summary>
/// Lightweight W×N grid for displaying a ResultsGridMatrix. Uses a Grid
/// with fixed column widths + non-templated TextBlock cells
/// (allocates 1 TB per cell).
/// </summary>
public partial class ResultsGrid : UserControl
{
    /// <summary>
    /// These are the defaults when Configure is never called: 60-unit value columns, 11-point text,
    /// and the row header shown.
    /// </summary>
    private double _valueColumnWidth = 60;
    private double _fontSize = 11;
    private bool _showRowHeader = true;

    public ResultsGrid()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Configure once after construction.
    /// </summary>
    public void Configure(double valueColumnWidth, double fontSize, bool showRowHeader = true)
    {
        _valueColumnWidth = valueColumnWidth;
        _fontSize = fontSize;
        _showRowHeader = showRowHeader;
    }

    /// <summary>
    /// Bind to a matrix; rebuilds header + body. The rows list must match
    /// the matrix's cell rows.
    /// </summary>
    public void SetMatrix(ResultsGridMatrix matrix, IReadOnlyList<ResultsGridRow> rows)
    {
        // The column count comes from the headers alone, so each row of Cells is expected to hold
        // that many entries.
        int valueColumns = matrix.Headers.Count;
        string colDef = BuildColumnDefinition(valueColumns);
        RebuildHeader(matrix.Headers, colDef);
        RebuildBody(matrix, rows, colDef);
    }

    /// <summary>
    /// With the row header shown, three value columns and a width of 72.4, this returns
    /// "35,14,60,72,72,72", because F0 rounds the width to a whole number.
    /// </summary>
    private string BuildColumnDefinition(int valueColumns)
    {
        var cols = new List<string>();
        if (_showRowHeader)
        {
            cols.Add("35");       // step index
            cols.Add("14");       // swatch circle
            cols.Add("60");       // step label
        }
        for (int i = 0; i < valueColumns; i++)
        {
            cols.Add(_valueColumnWidth.ToString("F0"));
        }
        return string.Join(",", cols);
    }

    private void RebuildHeader(IReadOnlyList<string> headers, string colDef)
    {
        HeaderGrid.Children.Clear();
        HeaderGrid.ColumnDefinitions = ColumnDefinitions.Parse(colDef);

        // Titles skip the three row-header columns, so title i sits over value column i, matching
        // col + i in RebuildBody.
        int col = _showRowHeader ? 3 : 0;
        for (int i = 0; i < headers.Count; i++)
        {
            var tb = new TextBlock
            {
                Text = headers[i],
                FontSize = _fontSize,
                Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")),
                FontFamily = new FontFamily("Consolas"),
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            Grid.SetColumn(tb, col + i);
            HeaderGrid.Children.Add(tb);
        }
    }

    private void RebuildBody(ResultsGridMatrix matrix, IReadOnlyList<ResultsGridRow> rows, string colDef)
    {
        BodyRows.Children.Clear();
        for (int rowIdx = 0; rowIdx < rows.Count; rowIdx++)
        {
            var row = rows[rowIdx];
            // Cells is indexed by the position in rows, so both lists must share one order, and
            // Cells needs at least as many entries as rows.
            var cells = matrix.Cells[rowIdx];

            // Every row gets its own Grid parsed from the same fixed widths, so columns align
            // across rows without shared sizing.
            var rowGrid = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse(colDef),
            };

            int col = 0;
            if (_showRowHeader)
            {
                rowGrid.Children.Add(MakeCell($"{row.StepIndex}", col++, "#AAAAAA", rightAlign: false));
                rowGrid.Children.Add(MakeSwatch(row.SwatchHex, col++));
                rowGrid.Children.Add(MakeCell(row.StepLabel, col++, "#AAAAAA", rightAlign: false));
            }

            for (int i = 0; i < cells.Length; i++)
            {
                var cell = cells[i];
                // After the row header, col is 3, or 0 when it is hidden. Value cells are
                // right-aligned in monospaced Consolas, so digits line up vertically.
                rowGrid.Children.Add(MakeCell(cell.Text, col + i, cell.ColourHex, rightAlign: true));
            }

            // Even indices get #191919 and odd ones #000000, so the first row is the lighter
            // stripe.
            bool isAlt = (rowIdx % 2 == 0);
            var normalBg = new SolidColorBrush(Color.Parse(isAlt ? "#191919" : "#000000"));
            var hoverBg  = new SolidColorBrush(Color.Parse("#303030"));
            var rowBorder = new Border
            {
                Child = rowGrid,
                Padding = new Thickness(0, 1),
                Background = normalBg,
            };
            // Each pair of handlers captures this row's own normalBg, so leaving a row restores
            // its own stripe colour.
            rowBorder.PointerEntered += (s, _) => {
                if (s is Border b) b.Background = hoverBg;
            };
            rowBorder.PointerExited += (s, _) => {
                if (s is Border b) b.Background = normalBg;
            };
            BodyRows.Children.Add(rowBorder);
        }
    }

    private TextBlock MakeCell(string text, int col, string colourHex, bool rightAlign)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = _fontSize,
            Foreground = new SolidColorBrush(Color.Parse(colourHex)),
            FontFamily = new FontFamily("Consolas"),
            HorizontalAlignment = rightAlign ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        Grid.SetColumn(tb, col);
        return tb;
    }

    /// <summary>
    /// A null or empty hex gives a transparent square that still takes up its column. A non-empty
    /// hex that is not a valid colour makes Color.Parse throw.
    /// </summary>
    private static Border MakeSwatch(string? hex, int col)
    {
        var b = new Border
        {
            Width = 10,
            Height = 10,
            Background = string.IsNullOrEmpty(hex)
                ? Brushes.Transparent
                : new SolidColorBrush(Color.Parse(hex)),
            CornerRadius = new CornerRadius(1),
            Margin = new Thickness(2, 0),
        };
        Grid.SetColumn(b, col);
        return b;
    }
}
