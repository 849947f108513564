/*
 * Stores the display grid as columns of string cells, where each cell holds a pill's unique id or
 * "" when unclaimed, plus per-row relative heights. Default builds the shipped shape, PlaceAt and
 * Clear edit single cells, and ApplyShape restores a persisted shape. It does that by resizing the
 * column list, then sending every column through SetRowCount before overwriting its cells.
 * SetRowCount is the one place Cells and RowHeights are rebuilt, so after any resize both are Rows
 * long. DisplayColumn's deserialization hook re-fits RowHeights to Rows for stored blocks that
 * lack it or whose length doesn't match.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// The Display grid's per-configuration arrangement — a list of columns,
/// each with a variable number of rows.
///
/// This is a pure value type serialised under <c>"displayLayout"</c> in
/// the block tree; out-of-range requests are ignored rather than thrown,
/// and it is unit-testable without instrument hardware.
/// </summary>
public sealed class DisplayLayout
{
    /// <summary>
    /// List position is the column index used by PlaceAt, SetRowCount and the drop maths. With the
    /// default empty list, every column-addressed call is a no-op.
    /// </summary>
    [JsonPropertyName("columns")] public List<DisplayColumn> Columns { get; set; } = new();

    /// <summary>
    /// The shipped grid shape: five columns holding 3, 2, 1, 0 and 0
    /// unclaimed rows respectively.
    /// </summary>
    public static DisplayLayout Default()
    {
        var d = new DisplayLayout();
        // Gives five columns of 3, 2, 1, 0 and 0 rows. The zero-row columns exist but hold no
        // cells until they are resized.
        foreach (int rowCount in new[] { 3, 2, 1, 0, 0 })
            d.Columns.Add(new DisplayColumn(rowCount));
        return d;
    }

    /// <summary>Place a pill's chip at <paramref name="col"/>/<paramref name="row"/>
    /// (0-based). Out-of-range coordinates are a no-op. Kept as a layout
    /// primitive for restoring placements from a persisted
    /// <see cref="DisplayLayout"/> (and for unit tests).</summary>
    public void PlaceAt(int col, int row, string pillUniqueId)
    {
        if (col < 0 || col >= Columns.Count) return;
        var column = Columns[col];
        // The row bound is checked against Cells.Length rather than Rows, so the cell array
        // decides which rows can be addressed. The write overwrites any resident id and does not
        // remove this id from other cells.
        if (row < 0 || row >= column.Cells.Length) return;
        column.Cells[row] = pillUniqueId;
    }

    /// <summary>Clear every cell referencing <paramref name="pillUniqueId"/>
    /// — the inverse of <see cref="PlaceAt"/>, same retention as
    /// <see cref="InfoStripLayout.Clear"/>.</summary>
    public void Clear(string pillUniqueId)
    {
        // Scans every cell of every column, so a pill that sits in several cells is cleared from
        // all of them. An id that is not present changes nothing.
        foreach (var column in Columns)
            for (int i = 0; i < column.Cells.Length; i++)
                if (column.Cells[i] == pillUniqueId) column.Cells[i] = "";
    }

    /// <summary>
    /// Apply a persisted display shape (one row count + one cell array per
    /// column) to this layout.
    ///
    /// Contract:
    /// <list type="bullet">
    /// <item><description>Grows the column list with pill-less, zero-row
    /// columns when the shape carries more columns than exist; shrinks it
    /// from the right when the shape carries fewer.</description></item>
    /// <item><description>For each column <c>i</c> with a row count:
    /// resizes via <see cref="SetRowCount"/> (reusing that single
    /// structural-resize path). An unsupported count (&lt; 0) is clamped to
    /// 0 (a pill-less column) rather than exception-throwing.</description></item>
    /// <item><description>Writes the shape's cell strings over that
    /// column's cells, padding any positions beyond the shape's provided
    /// cells with <c>""</c> (unclaimed) — pills not named in the shape
    /// are wiped along with whatever stale value a differently-shaped
    /// prior layout left behind.</description></item>
    /// <item><description>Idempotent: applying an already-matching shape
    /// again is a no-op in effect (same rows, same cells).</description></item>
    /// </list>
    /// </summary>
    public void ApplyShape(System.Collections.Generic.IReadOnlyList<int> rowCounts,
                           System.Func<int, string[]> cellsForColumn)
    {
        // Grow/shrink the column list to the shape's column count.
        while (Columns.Count < rowCounts.Count)
            Columns.Add(new DisplayColumn(0));
        // Columns are removed from the right, so the surviving columns keep their indices. For
        // example, five existing columns and a two-entry shape drop columns 4, 3 and 2.
        while (Columns.Count > rowCounts.Count)
            Columns.RemoveAt(Columns.Count - 1);

        for (int i = 0; i < rowCounts.Count; i++)
        {
            // A negative count becomes 0 here, before SetRowCount applies its own clamp.
            int rows = rowCounts[i] < 0 ? 0 : rowCounts[i];
            SetRowCount(i, rows);
            // A null array from the callback is treated as empty, which blanks every cell in the
            // column.
            var cells = cellsForColumn(i) ?? System.Array.Empty<string>();
            var column = Columns[i];
            // Every cell is rewritten, not merged: a shape supplying ["a"] for a three-row column
            // yields ["a", "", ""]. Null entries in the supplied array also become "".
            for (int k = 0; k < column.Cells.Length; k++)
                column.Cells[k] = k < cells.Length ? cells[k] ?? "" : "";
        }
    }

    /// <summary>
    /// Change one column's row count to <paramref name="newRowCount"/>
    /// (clamped at >= 0). Carries the existing top-bottom cell assignments
    /// forward; truncates cells that fall beyond the new boundary and fills
    /// new rows with <c>""</c>. Also preserves the per-row heights where
    /// possible: the resized height array carries the old values forward,
    /// truncates from the bottom if the column shrinks and gives new rows 1.0.
    /// </summary>
    public void SetRowCount(int col, int newRowCount)
    {
        // An out-of-range column is ignored, matching PlaceAt.
        if (col < 0 || col >= Columns.Count) return;
        if (newRowCount < 0) newRowCount = 0;
        var column = Columns[col];
        // Existing cells are copied by index from Cells. Resizing ["a","b","c"] to 2 rows gives
        // ["a","b"], and to 4 rows gives ["a","b","c",""]. Ids past the new end are simply
        // dropped; nothing sends them to the tray.
        var old = column.Cells;
        var next = new string[newRowCount];
        for (int i = 0; i < newRowCount; i++)
            next[i] = i < old.Length ? old[i] : "";
        column.Rows = newRowCount;
        column.Cells = next;

        // Re-fit the row-height array to the new row count.
        double[] oldHeights = column.RowHeights;
        // Heights follow the same carry-forward rule: {2, 5, 3} shrunk to two rows keeps {2, 5},
        // and grown to four becomes {2, 5, 3, 1}.
        var nextHeights = new double[newRowCount];
        for (int i = 0; i < newRowCount; i++)
            nextHeights[i] = i < oldHeights.Length ? oldHeights[i] : 1.0;
        column.RowHeights = nextHeights;
    }
}

/// <summary>
/// One column: an integer row count, a parallel array of optional pill
/// identifiers (one slot per row, empty string when unclaimed), and an
/// optional weight so the column can be wider/narrower than its
/// neighbours. Per-row heights live in <see cref="RowHeights"/>, one
/// entry per row.
/// </summary>
public sealed class DisplayColumn : System.Text.Json.Serialization.IJsonOnDeserialized
{
    /// <summary>
    /// Rows, Cells and RowHeights are meant to stay parallel. SetRowCount and the sized constructor
    /// always give all three the same length.
    /// </summary>
    [JsonPropertyName("rows")]      public int Rows { get; set; }
    [JsonPropertyName("cells")]     public string[] Cells { get; set; } = System.Array.Empty<string>();
    [JsonPropertyName("weight")]    public double Weight { get; set; } = 1.0;

    /// <summary>
    /// Per-row heights, parallel to the rows (the array is <c>Rows</c> long).
    /// Each value is a relative weight — NOT a fraction that sums to 1
    /// (a 2-row column carrying <c>{3, 7}</c> reads as a "3-part + 7-part"
    /// split). Missing entries fall back to 1.0 (equal split).
    /// </summary>
    [JsonPropertyName("rowHeights")] public double[] RowHeights { get; set; } = System.Array.Empty<double>();

    /// <summary>
    /// Used by JSON deserialization; the column has zero rows and empty arrays until the properties
    /// are populated.
    /// </summary>
    public DisplayColumn() { }

    /// <summary>
    /// Creates an unclaimed column: every cell is "" and every row height is 1.0, an equal split.
    /// </summary>
    public DisplayColumn(int rows)
    {
        Rows = rows;
        Cells = new string[rows];
        RowHeights = new double[rows];
        for (int i = 0; i < rows; i++) { Cells[i] = ""; RowHeights[i] = 1.0; }
    }

    /// <summary>
    /// Migration belt for blocks persisted before <see cref="RowHeights"/>
    /// existed, or whose height count no longer matches the row count: the
    /// array is re-fitted to <see cref="Rows"/>, keeping existing values and
    /// giving missing rows 1.0.
    /// </summary>
    void System.Text.Json.Serialization.IJsonOnDeserialized.OnDeserialized()
    {
        // Runs after System.Text.Json has filled the properties. Only RowHeights is re-fitted:
        // Rows 3 with a stored {2} becomes {2, 1, 1}, while Cells is left as read.
        if (RowHeights.Length == Rows) return;
        var next = new double[Rows];
        for (int i = 0; i < Rows; i++)
            next[i] = i < RowHeights.Length ? RowHeights[i] : 1.0;
        RowHeights = next;
    }
}
