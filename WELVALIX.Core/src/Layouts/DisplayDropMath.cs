/*
 * Converts pointer coordinates into display-grid column and sub-row indices, and converts a
 * sub-row back into a bottom margin. All three assume equal-width columns and equal-height rows,
 * ignoring Weight and RowHeights. Every function clamps its result into range instead of failing,
 * and ColumnAcceptsDrops is the separate check for whether a column can take a drop at all.
 */
namespace WELVALIX.Core.Layouts;

/// <summary>
/// Hit-geometry for the Display Layout grid. Pure arithmetic over window
/// coordinates — no UI, no file IO — so drop-target detection is
/// unit-testable without an instrument or a render pass.
/// </summary>
public static class DisplayDropMath
{
    /// <summary>
    /// 0-based display column index for a pointer at horizontal offset
    /// <paramref name="pointerX"/> (window-space) inside a grid that spans
    /// <paramref name="gridWidth"/> total pixels. Clamped to
    /// [0, <paramref name="columnCount"/>) — a pointer left of the grid reports
    /// column 0, a pointer right of it reports the last column (never an
    /// out-of-range index the caller would have to special-case).
    /// </summary>
    public static int ColumnFromX(double pointerX, double gridWidth, int columnCount = 5)
    {
        // A non-positive width or column count leaves no cell width to divide by, so column 0 is
        // returned.
        if (gridWidth <= 0 || columnCount <= 0) return 0;
        double cellW = gridWidth / columnCount;
        // Example: a width of 500 with 5 columns gives 100-pixel cells. Then x 250 gives 2, x −10
        // gives floor(−0.1) = −1, clamped to 0, and x 500 gives 5, clamped to 4.
        int idx = (int)Math.Floor(pointerX / cellW);
        if (idx < 0) return 0;
        if (idx >= columnCount) return columnCount - 1;
        return idx;
    }

    /// <summary>
    /// 0-based SubRow index for a pointer at vertical offset
    /// <paramref name="pointerY"/> (window-space) inside a column that spans
    /// <paramref name="columnHeight"/> total pixels and holds
    /// <paramref name="rowCount"/> rows. Rows are equal height; <c>0</c> is the
    /// topmost row. Empty columns (<paramref name="rowCount"/> 0) still report 0
    /// — the "is this column drop-eligible?" question lives in
    /// <see cref="ColumnAcceptsDrops"/>, not here.
    /// </summary>
    public static int SubRowFromY(double pointerY, double columnHeight, int rowCount)
    {
        // A zero-row column is treated as one row, so the division is defined and the answer is
        // always 0.
        int rows = rowCount < 1 ? 1 : rowCount;
        if (columnHeight <= 0) return 0;
        double cellH = columnHeight / rows;
        // Example: a height of 300 with 3 rows gives 100-pixel rows. Then y 150 gives 1, y 299
        // gives 2, and y 320 gives 3, clamped to 2.
        int idx = (int)Math.Floor(pointerY / cellH);
        if (idx < 0) return 0;
        if (idx >= rows) return rows - 1;
        return idx;
    }

    /// <summary>
    /// Whether a column currently qualifies as a drop target. An empty column
    /// (<paramref name="rowCount"/> 0) is excluded.
    /// </summary>
    public static bool ColumnAcceptsDrops(int rowCount) => rowCount > 0;

    /// <summary>
    /// The bottom margin that lifts a chip dropped at <paramref name="subRow"/>
    /// to its row in a column <paramref name="columnHeight"/> pixels tall with
    /// <paramref name="rowCount"/> equal rows — the total height of the rows
    /// below it. <paramref name="subRow"/> is clamped to the column's rows; the
    /// last row, columns with fewer than two rows, and columns with no height
    /// all give <c>0</c>.
    /// </summary>
    public static double MarginBottomForSubRow(double columnHeight, int rowCount, int subRow)
    {
        if (rowCount < 2 || columnHeight <= 0) return 0;
        if (subRow < 0) subRow = 0;
        if (subRow >= rowCount) subRow = rowCount - 1;
        double rowH = columnHeight / rowCount;
        // Counts the rows below subRow: a height of 300 with 3 rows gives 200 for row 0, 100 for
        // row 1 and 0 for row 2.
        return (rowCount - 1 - subRow) * rowH;
    }
}
