/*
 * Turns per-step measurement statistics into a table of display strings for a renderer. Build
 * walks every row and, within it, every column. For each cell it puts the row's step index into
 * the column's value key, looks that key up in the stats dictionary, and formats any hit with
 * either the cursor readout formatter or a plain adaptive-decimal rule. Headers and cell colours
 * come straight from the columns, so every row has exactly one cell per column, in column order.
 */
using System.Globalization;
using System.Linq;

namespace WELVALIX.Core.UI.Cursors
{
    /// <summary>
    /// One column of the Results Grid: a measurand summarised by all 4 stats
    /// (Avg/Min/Max/SD) for the selected step range.
    /// </summary>
    /// <param name="Label">Column header text (e.g. "Pin", "I peak").</param>
    /// <param name="ValueKey">MeasurementStats.Values key to look up. Use "{n}" as the step index placeholder.</param>
    /// <param name="ColourHex">"#RRGGBB" swatch for the column header.</param>
    /// <param name="Format">Formatting quantity family.</param>
    /// <param name="AxisInfo">Used when <see cref="Format"/> = Engineering / EngineeringLockedUnit.</param>
    public sealed record ResultsGridColumn(
        string Label,
        string ValueKey,
        string ColourHex,
        ResultsGridFormat Format,
        CursorAxis? AxisInfo = null);

    /// <summary>One row of the Results Grid — a sweep step.</summary>
    public sealed record ResultsGridRow(int StepIndex, string StepLabel, string SwatchHex);

    /// <summary>A single formatted cell.</summary>
    public sealed record ResultsGridCell(string Text, string ColourHex);

    /// <summary>
    /// The finished N × M matrix handed to the renderer. Headers holds one label
    /// per column; <c>Cells[row][col]</c> indexes the body.
    /// </summary>
    public sealed record ResultsGridMatrix(
        IReadOnlyList<string> Headers,
        IReadOnlyList<ResultsGridCell[]> Cells);

    /// <summary>
    /// Pure statistics matrix computation for the Results Grid. No UI, no Avalonia
    /// dependency.
    /// </summary>
    public static class ResultsGridBuilder
    {
        /// <summary>
        /// Shown in any cell whose resolved key has no stats entry, so a step that lacks one
        /// measurand still yields a full-width row.
        /// </summary>
        private const string Missing = "-";

        /// <summary>
        /// The result has one header per column and one cell array per row, in input order. Empty
        /// rows give headers with no body; empty columns give zero-length cell arrays.
        /// </summary>
        public static ResultsGridMatrix Build(
            IReadOnlyList<ResultsGridColumn> columns,
            IReadOnlyList<ResultsGridRow>    rows,
            MeasurementStats                 stats)
        {
            var headers = columns.Select(c => c.Label).ToList();

            var cellRows = new List<ResultsGridCell[]>(rows.Count);
            foreach (var row in rows)
            {
                var cells = new ResultsGridCell[columns.Count];
                for (int ci = 0; ci < columns.Count; ci++)
                {
                    var col = columns[ci];
                    // Example: ValueKey "I{n}" for step 3 becomes "I3". A key without the
                    // placeholder is used unchanged for every row, so every row shows the same
                    // value.
                    var key = col.ValueKey.Replace("{n}", row.StepIndex.ToString());
                    string text;
                    if (stats.Values.TryGetValue(key, out var value))
                        text = FormatValue(value, col.Format, col.AxisInfo);
                    else
                        text = Missing;
                    cells[ci] = new ResultsGridCell(text, col.ColourHex);
                }
                cellRows.Add(cells);
            }

            return new ResultsGridMatrix(headers, cellRows);
        }

        /// <summary>
        /// Format a single cell value per column format.
        /// Engineering / EngineeringLockedUnit → CursorReadoutFormatter.Format.
        /// Other formats → adaptive-decimal plain number.
        /// </summary>
        private static string FormatValue(
            double value,
            ResultsGridFormat format,
            CursorAxis? axis)
        {
            // Engineering output needs the axis's type, base unit, unit mode and locked prefix.
            // Without an axis the cell falls back to the plain-number rule below.
            if (format == ResultsGridFormat.Engineering
                || format == ResultsGridFormat.EngineeringLockedUnit)
            {
                if (axis is not null)
                    return CursorReadoutFormatter.Format(value, axis.Value.Type, axis.Value.BaseUnit, axis.Value.UnitMode, axis.Value.LockedPrefix);
                // Axis info missing — fall through to raw.
                return FormatRaw(value);
            }
            return FormatRaw(value);
        }

        private static string FormatRaw(double value)
        {
            var inv = CultureInfo.InvariantCulture;
            // Values within 1e-9 of an integer print with no decimals, e.g. 5.0000000001 gives
            // "5". Otherwise fewer decimals are used as magnitude grows: 1234.56 gives "1234.6",
            // 12.3456 gives "12.346", and 0.012345 gives "0.0123". Invariant culture keeps a dot
            // as the decimal separator on every machine.
            if (Math.Abs(value - Math.Round(value)) < 1e-9) return value.ToString("F0", inv);
            double absV = Math.Abs(value);
            if (absV >= 1000) return value.ToString("F1", inv);
            if (absV >= 100)  return value.ToString("F2", inv);
            if (absV >= 10)   return value.ToString("F3", inv);
            if (absV >= 1)    return value.ToString("F3", inv);
            return value.ToString("F4", inv);
        }
    }
}
