/*
 * Builds the results grid from scratch on each SetData call. It scans the rows to decide whether
 * the hFE and VA columns appear and derives one pixel-width list from the text-size metrics. It
 * then passes that same list to the header and to every row, so their columns line up. Each row is
 * its own Grid inside a shaded Border added to RowsStack, and missing readings show as a dash. The
 * Aa button only raises TextSizeCycled, so the size changes only when SetData is called again with
 * another text mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using WELVALIX.Core.UI;
using WELVALIX.Core.UI.Cursors;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WELVALIX.App.Controls;

/// <summary>
/// Key L data grid: one row per step.
/// Columns: Step | colour | Label | @XA | @XB | XB-XA | @YA | @YB | YB-YA, optionally hFE and VA.
/// Font size and column widths driven by KeyLTextSizeMetrics.Metrics.
/// </summary>
public partial class KeyResultsTable : UserControl
{
    /// <summary>
    /// Header index whose text is replaced by the caller's stepValueLabel when one is given.
    /// </summary>
    private const int LabelColumnIndex = 2;
    private const string HfeHeader = "hFE";
    private const string VaHeader = "VA";
    /// <summary>
    /// Shown in place of any missing (null) reading.
    /// </summary>
    private const string Dash = "-";

    private static readonly SolidColorBrush EvenBrush  = new SolidColorBrush(Color.Parse("#141414"), 1);
    private static readonly SolidColorBrush OddBrush   = new SolidColorBrush(Color.Parse("#0C0C0C"), 1);
    private static readonly SolidColorBrush LabelBrush = new SolidColorBrush(Color.Parse("#AAAAAA"), 1);
    private static readonly SolidColorBrush ValueBrush = new SolidColorBrush(Color.Parse("#FFFFFF"), 1);
    private static readonly FontFamily MonoFont = new FontFamily("Consolas");

    /// <summary>
    /// Fixed header text for columns 0 to 8. The two empty entries sit over the colour swatch and
    /// the label column, and BuildHeader may fill the label one from stepValueLabel.
    /// </summary>
    private static readonly string[] HeaderLabels =
    {
        "Step", "", "", "@XA", "@XB", "XB−XA", "@YA", "@YB", "YB−YA"
    };

    public KeyResultsTable()
    {
        InitializeComponent();

        // The button does not change sizes itself. Subscribers get TextSizeCycled and must call
        // SetData again to re-render.
        TextSizeButton.Click += (_, _) => TextSizeCycled?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? TextSizeCycled;

    public void SetData(IReadOnlyList<KeyLRowData> rows,
                        CursorAxis xAxis,
                        CursorAxis yAxis,
                        int textMode,
                        string? stepValueLabel = null)
    {
        var m       = KeyLTextSizeMetrics.Get(textMode);
        // Widths are truncated to whole pixels, so a 72.6 metric gives 72.
        int colVal  = (int)m.ValueColumnWidth;
        int colLbl  = (int)m.LabelColumnWidth;
        double fs   = m.FontSize;

        // A column appears if any row has a value, and rows without one then show a dash. If no
        // row has one, the column is left out entirely.
        bool showHfe = false, showVa = false;
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].Hfe.HasValue) showHfe = true;
            if (rows[i].Va.HasValue)  showVa  = true;
        }

        // The order must match the cell columns in BuildRow: 0 to 8 are fixed, then hFE if shown,
        // then VA. With only VA present, VA takes index 9.
        var columnWidthsList = new List<int>
        {
            36,    // Step
            14,    // colour swatch
            colLbl,
            colVal, colVal, colVal,  // @XA @XB XB-XA
            colVal, colVal, colVal   // @YA @YB YB-YA
        };
        if (showHfe) columnWidthsList.Add(colVal);
        if (showVa) columnWidthsList.Add(colVal);
        var columnWidths = columnWidthsList.ToArray();

        BuildHeader(columnWidths, fs, showHfe, showVa, stepValueLabel);

        // Rows are rebuilt from scratch on each call, so earlier rows never linger.
        RowsStack.Children.Clear();
        for (int i = 0; i < rows.Count; i++)
            RowsStack.Children.Add(BuildRow(rows[i], columnWidths, fs, xAxis, yAxis, i, showHfe, showVa));
    }

    private void BuildHeader(int[] widths, double fontSize, bool showHfe, bool showVa, string? stepValueLabel)
    {
        // Clearing both the children and the definitions lets repeated SetData calls start over
        // instead of piling up columns.
        HeaderGrid.Children.Clear();
        HeaderGrid.ColumnDefinitions.Clear();
        foreach (var w in widths)
            HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition(w, GridUnitType.Pixel));

        // This equals widths.Length because both count the same optional columns. After the fixed
        // labels, hFE takes the first extra slot when shown and VA takes whatever remains.
        var totalColumns = HeaderLabels.Length + (showHfe ? 1 : 0) + (showVa ? 1 : 0);
        for (int c = 0; c < totalColumns; c++)
        {
            string label;
            if (c < HeaderLabels.Length)
                label = (c == LabelColumnIndex && !string.IsNullOrEmpty(stepValueLabel))
                    ? stepValueLabel!
                    : HeaderLabels[c];
            else if (showHfe && c == HeaderLabels.Length)
                label = HfeHeader;
            else
                label = VaHeader;

            // Step, swatch and label headers are left-aligned, while numeric headers align right
            // to sit over their right-aligned values.
            var tb = new TextBlock
            {
                Text              = label,
                Foreground        = LabelBrush,
                FontSize          = fontSize,
                FontFamily        = MonoFont,
                HorizontalAlignment = c < 3 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Avalonia.Thickness(4, 0),
            };
            Grid.SetColumn(tb, c);
            HeaderGrid.Children.Add(tb);
        }
    }

    private static Control BuildRow(KeyLRowData row, int[] widths, double fontSize,
                                    CursorAxis? xAxis, CursorAxis? yAxis, int rowIndex,
                                    bool showHfe, bool showVa)
    {
        // Rows are only slightly taller than the text, so font size 12 gives 13.8 pixels.
        double rowHeight = fontSize * 1.15;

        var grid = new Grid { Height = rowHeight };
        foreach (var w in widths)
            grid.ColumnDefinitions.Add(new ColumnDefinition(w, GridUnitType.Pixel));

        // Step
        AddCell(grid, 0, row.Step.ToString(), fontSize, HorizontalAlignment.Left);

        // Colour swatch
        double swatch = Math.Min(10, fontSize);
        // The swatch is capped at 10 pixels but shrinks with smaller fonts, so size 8 gives an
        // 8-pixel square. Color.Parse fails if ColourHex is not a valid colour string.
        grid.Children.Add(new Border
        {
            Width              = swatch,
            Height             = swatch,
            CornerRadius       = new Avalonia.CornerRadius(2),
            Background         = new SolidColorBrush(Color.Parse(row.ColourHex), 1),
            VerticalAlignment  = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        }.SelfPlace(1));

        // Label
        AddCell(grid, 2, row.Label, fontSize, HorizontalAlignment.Left);

        // XA / XB / XB-XA (X data uses yAxis format, hence mixed per their semantics)
        AddCell(grid, 3, Format(row.Xa, yAxis), fontSize, HorizontalAlignment.Right);
        AddCell(grid, 4, Format(row.Xb, yAxis), fontSize, HorizontalAlignment.Right);
        AddCell(grid, 5, Format(row.XbMinusXa, yAxis), fontSize, HorizontalAlignment.Right);

        // YA / YB / YB-YA (Y data uses xAxis format)
        AddCell(grid, 6, Format(row.Ya, xAxis), fontSize, HorizontalAlignment.Right);
        AddCell(grid, 7, Format(row.Yb, xAxis), fontSize, HorizontalAlignment.Right);
        AddCell(grid, 8, Format(row.YbMinusYa, xAxis), fontSize, HorizontalAlignment.Right);

        // Optional columns are placed one after another from index 9, matching the widths list
        // built in SetData.
        int nextColumn = 9;
        if (showHfe)
        {
            AddCell(grid, nextColumn, FormatHfe(row.Hfe), fontSize, HorizontalAlignment.Right);
            nextColumn++;
        }

        if (showVa)
        {
            AddCell(grid, nextColumn, Format(row.Va, xAxis), fontSize, HorizontalAlignment.Right);
            nextColumn++;
        }

        // Shading alternates by position in the list, with even indexes using EvenBrush.
        return new Border
        {
            Background = rowIndex % 2 == 0 ? EvenBrush : OddBrush,
            Child      = grid,
        };
    }

    /// <summary>
    /// Decimal places fall as magnitude rises, so 250.46 gives 250.5 and 5.1234 gives 5.123.
    /// Negative values are bucketed by their absolute value.
    /// </summary>
    private static string FormatHfe(double? v)
    {
        if (!v.HasValue)
            return Dash;

        // hFE grouping is based on number magnitude, not selected unit.
        var abs = System.Math.Abs(v.Value);
        if (abs >= 1000)
            return v.Value.ToString("F0", CultureInfo.InvariantCulture);
        if (abs >= 100)
            return v.Value.ToString("F1", CultureInfo.InvariantCulture);
        if (abs >= 10)
            return v.Value.ToString("F2", CultureInfo.InvariantCulture);
        return v.Value.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Used by every data cell, always in the white value brush with the same margin as the
    /// headers.
    /// </summary>
    private static void AddCell(Grid g, int col, string text, double fontSize,
                                 HorizontalAlignment align = HorizontalAlignment.Right)
    {
        var tb = new TextBlock
        {
            Text = text, Foreground = ValueBrush,
            FontSize = fontSize, FontFamily = MonoFont,
            HorizontalAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(4, 0),
        };
        Grid.SetColumn(tb, col);
        g.Children.Add(tb);
    }

    /// <summary>
    /// Without an axis, the value falls back to four significant digits in invariant culture, so
    /// 0.000123456 gives 0.0001235. Otherwise the axis type, base unit, unit mode and locked prefix
    /// go to CursorReadoutFormatter.
    /// </summary>
    private static string Format(double? v, CursorAxis? axis)
    {
        if (!v.HasValue) return Dash;
        if (axis is null) return v.Value.ToString("G4", CultureInfo.InvariantCulture);
        return CursorReadoutFormatter.Format(v.Value, axis.Value.Type, axis.Value.BaseUnit,
                                             axis.Value.UnitMode, axis.Value.LockedPrefix);
    }
}

file static class ControlExtensions
{
    /// <summary>
    /// Sets the grid column and returns the same control, so it can be placed inline inside
    /// Children.Add.
    /// </summary>
    public static T SelfPlace<T>(this T c, int column) where T : Control
    {
        Grid.SetColumn(c, column); return c;
    }
}
