/*
 * Assigns each toolbar tile a grid column, row and span, and returns the positions in input order.
 * Compute checks its arguments and then picks a layout. The vertical layout flows tiles left to
 * right and wraps onto new rows. Every other axis puts all tiles on row 0, with left-weighted
 * tiles packed from column 0 and right-weighted ones as a block ending at the last column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Core.UI;

public static class TileGridLayout
{
    /// <summary>
    /// Pack tiles into a column grid. Returns one TilePosition per input tile (same order).
    /// In the vertical layout a tile wider than the column count is clamped to the column
    /// count; the horizontal layout places every tile on a single row without clamping.
    /// </summary>
    public static IReadOnlyList<TilePosition> Compute(IReadOnlyList<TileSize> tiles, int columns,
        TileAxis axis = TileAxis.Vertical, IReadOnlyList<TileBias>? biases = null)
    {
        if (tiles is null) throw new ArgumentNullException(nameof(tiles));
        if (columns < 1) throw new ArgumentOutOfRangeException(nameof(columns));
        // The length check runs for both layouts, even though only the horizontal one reads
        // biases.
        if (biases is not null && biases.Count != tiles.Count)
            throw new ArgumentException("biases length must match tiles length", nameof(biases));

        // Any axis value other than Vertical takes the horizontal path.
        return axis switch
        {
            TileAxis.Vertical => ComputeVertical(tiles, columns),
            _ => ComputeHorizontal(tiles, columns, biases),
        };
    }

    private static IReadOnlyList<TilePosition> ComputeVertical(IReadOnlyList<TileSize> tiles, int columns)
    {
        var outPositions = new List<TilePosition>(tiles.Count);
        int cursorCol = 0;
        int cursorRow = 0;

        foreach (var tile in tiles)
        {
            // Zero or negative widths count as one column, and clamping to the column count means
            // a wide tile always fits on an empty row.
            int span = Math.Max(1, tile.Cols);
            if (span > columns) span = columns;

            // A tile that would overrun the row wraps before it is placed: with 4 columns, spans 3
            // then 2 go to column 0 of row 0 and column 0 of row 1.
            if (cursorCol + span > columns)
            {
                cursorRow++;
                cursorCol = 0;
            }

            outPositions.Add(new TilePosition(cursorCol, cursorRow, span));
            cursorCol += span;

            if (cursorCol >= columns)
            {
                cursorRow++;
                cursorCol = 0;
            }
        }

        return outPositions;
    }

    private static IReadOnlyList<TilePosition> ComputeHorizontal(IReadOnlyList<TileSize> tiles, int columns,
        IReadOnlyList<TileBias>? biases)
    {
        // First pass: find how many columns the RightWeighted group consumes at the right edge.
        int rightSpan = 0;
        for (int i = 0; i < tiles.Count; i++)
        {
            var b = biases is null ? TileBias.LeftWeighted : biases[i];
            if (b == TileBias.RightWeighted)
                rightSpan += Math.Max(1, tiles[i].Cols);
        }

        var outPositions = new TilePosition[tiles.Count];
        int leftCursor = 0;
        // The right block starts at the column count minus its total width: with 10 columns and
        // right-weighted spans 2 and 3, they land at columns 5 and 7.
        int rightCursor = columns - rightSpan;

        for (int i = 0; i < tiles.Count; i++)
        {
            int span = Math.Max(1, tiles[i].Cols);
            var b = biases is null ? TileBias.LeftWeighted : biases[i];
            if (b == TileBias.RightWeighted)
            {
                outPositions[i] = new TilePosition(rightCursor, 0, span);
                rightCursor += span;
            }
            else
            {
                outPositions[i] = new TilePosition(leftCursor, 0, span);
                leftCursor += span;
            }
        }

        return outPositions;
    }
}
