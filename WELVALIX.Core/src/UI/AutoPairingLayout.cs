/*
 * Places tiles on a grid of one to four columns and maps a drop point back to an insertion index.
 * Compute walks the tiles in order with a running column and row cursor, gives wide tiles two
 * columns, and wraps whenever a tile would overflow the row. ComputeDropIndex takes the screen
 * rectangles of every tile except the dragged one, in that same row-major order, and returns where
 * the dragged tile should be inserted; the caller then reorders its list and calls Compute again.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// One tile's position inside the auto-pairing grid.
/// Col is the zero-based column index of the tile's LEFT edge (0..3);
/// Row is the zero-based row index; SpanCols is 1 (narrow) or 2 (wide).
/// </summary>
/// <param name="Col">Zero-based column index of the tile's left edge (0..columns-1).</param>
/// <param name="Row">Zero-based row index of this tile.</param>
/// <param name="SpanCols">Column span (1 for narrow, 2 for wide).</param>
public readonly record struct TilePosition(int Col, int Row, int SpanCols);

/// <summary>
/// One tile's axis-aligned bounding box inside a viewport-coordinate space.
/// Used by <see cref="AutoPairingLayout.ComputeDropIndex"/> to decide where a
/// cursor drop lands in the post-displacement layout WITHOUT forcing the
/// dropped tile to mount and be measured first — the dropped tile's bbox is
/// intentionally absent from the input list, so the post-displacement layout
/// is the layout WITHOUT it, independent of where it currently sits.
/// </summary>
/// <param name="X">Bounding-box left edge in viewport coordinates (px).</param>
/// <param name="Y">Bounding-box top edge in viewport coordinates (px).</param>
/// <param name="Width">Bounding-box width in px.</param>
/// <param name="Height">Bounding-box height in px.</param>
public readonly record struct TileRect(double X, double Y, double Width, double Height)
{
    /// <summary>Bounding-box right edge (<c>X + Width</c>).</summary>
    public double Right => X + Width;
    /// <summary>Bounding-box bottom edge (<c>Y + Height</c>).</summary>
    public double Bottom => Y + Height;
    /// <summary>Bounding-box horizontal centre (<c>X + Width/2</c>).</summary>
    public double CentreX => X + Width / 2.0;
}

/// <summary>
/// Landscape auto-pairing tile layout math.
///
/// Computes per-tile column / row positions inside a grid container given
/// the user's configured tiles (with WIDE / NARROW preference per tile) and
/// the column count per row.
///
/// Properties enforced by <see cref="Compute"/>:
///   - Every WIDE tile gets <c>SpanCols = 2</c> (clamped to the column count).
///   - Every NARROW tile gets <c>SpanCols = 1</c>.
///   - A wide tile that does not fit on the row in progress (because there
///     are not 2 free columns left) is pushed to the START of the next row,
///     NOT split across a row boundary.
///   - Tiles pack in their input order (no reordering picked here; the user
///     re-arranges via the derangement-handler drag flow which mutates the
///     input order before <see cref="Compute"/> is called again).
///
/// LIVES IN WELVALIX.Core (not WELVALIX.App) so the unit-test project can reference it
/// directly without dragging in WPF or any of the .App code-behind. The same
/// rationale already applies to <see cref="WelvalixValueFormat"/>.
/// </summary>
public static class AutoPairingLayout
{
    /// <summary>
    /// Compute every tile's <c>(Col, Row, SpanCols)</c> inside a grid of
    /// <paramref name="columns"/> columns.
    /// </summary>
    /// <param name="tiles">Per-tile WIDE/NARROW preference in user-arranged order.</param>
    /// <param name="columns">Number of grid columns per row (1..4).</param>
    /// <returns>
    /// A read-only list parallel to <paramref name="tiles"/>; entry i is the
    /// resolved position of tile i.
    /// </returns>
    /// <exception cref="ArgumentOutOfRangeException">columns is outside 1..4.</exception>
    /// <exception cref="ArgumentNullException">tiles is null.</exception>
    public static IReadOnlyList<TilePosition> Compute(IReadOnlyList<TileWidthKind> tiles, int columns)
    {
        // Columns are validated before tiles, so a null list paired with a bad column count
        // reports the column error.
        if (columns < 1 || columns > 4)
            throw new ArgumentOutOfRangeException(
                nameof(columns), $"columns must be 1–4 (got {columns})");
        if (tiles is null) throw new ArgumentNullException(nameof(tiles));

        // The output is parallel to the input, so an empty tile list yields an empty result.
        var result = new List<TilePosition>(tiles.Count);
        // col is the next free column in the current row; row only ever increases, so rows come
        // out in ascending order.
        int col = 0, row = 0;
        foreach (var kind in tiles)
        {
            // Any kind other than Full takes one column.
            int span = kind == TileWidthKind.Full ? 2 : 1;
            // Defensive clamp: a wide tile on a 1-column grid would be
            // shape-impossible — degrade to narrow rather than throw.
            if (span > columns) span = columns;

            // Wrap to next row if the tile wouldn't fit on the current one.
            // This is what pushes a solo wide tile to the next row's column 0
            // rather than leaving the previous row with a stranded half-cell.
            if (col + span > columns)
            {
                // Example with 4 columns and Narrow, Wide, Wide, Narrow: Narrow sits at (0,0) and
                // the first Wide at (1,0), ending at column 3; the second Wide needs 3 + 2 > 4, so
                // it wraps to (0,1), and the last Narrow goes to (2,1). The free cell at (3,0)
                // stays empty.
                row += 1;
                col = 0;
            }

            // The wrap test above ensures that col + span does not exceed columns here.
            result.Add(new TilePosition(col, row, span));
            col += span;

            // Row complete (or overflowed) → start a fresh row.
            if (col >= columns)
            {
                // A row filled exactly resets the cursor, so the next tile starts at column 0 of a
                // new row without going through the wrap branch.
                row += 1;
                col = 0;
            }
        }
        return result;
    }

    /// <summary>
    /// Pick the target index a drop should use, given the viewport-space
    /// bounding boxes of the OTHER tiles in their natural (current) layout
    /// positions and the cursor's drop coordinates in the same viewport space.
    /// </summary>
    /// <remarks>
    /// The dragged tile is excluded from <paramref name="tiles"/> — its
    /// current bbox is irrelevant to the post-displacement layout. We walk
    /// the list in input order (which mirrors Row-major, Col-min order from
    /// <see cref="Compute"/>) and return the first target index whose
    /// post-displacement bbox contains the cursor.
    ///
    /// Wide tiles in the input list are matched by their full 2-column-span
    /// bbox, so a drop anywhere on either column of a wide tile picks that
    /// tile's index. Falls through to <c>tiles.Count</c> when the cursor is
    /// past the last tile — the natural "drop at the end" position.
    /// </remarks>
    public static int ComputeDropIndex(
        IReadOnlyList<TileRect> tiles,
        double cursorX, double cursorY)
    {
        // Null is rejected before the empty check.
        if (tiles is null) throw new ArgumentNullException(nameof(tiles));
        // With no other tiles, the only place to drop is the start.
        if (tiles.Count == 0) return 0;

        // Tiles are taken to be in row-major order, and the first tile whose row band reaches
        // below the cursor decides the result.
        for (int i = 0; i < tiles.Count; i++)
        {
            var r = tiles[i];
            // Tile straddles cursorY's row when r.Y <= cursorY < r.Bottom.
            // A tile entirely above the cursor is skipped (continue iterating).
            if (cursorY < r.Y) return i;          // Above this tile's top.
            // A tile whose bottom is at or above the cursor lies wholly above it, so the search
            // moves on. The check before this one returns i when the cursor is above the tile's
            // top, which also sends a drop in a gap between rows to the first tile of the next
            // row.
            if (cursorY >= r.Bottom) continue;     // Below this tile entirely.

            // Cursor is in this tile's row band.
            // Left half → insert before this tile.
            if (cursorX < r.CentreX) return i;

            // Right half (or past right edge on a wide tile) → insert after.
            // For wide tiles whose right half naturally aligns with the NEXT
            // tile's left edge, walking forward to the first tile whose centre
            // is right of the cursor preserves the user's intent (drop into
            // the dead-space between c1 and c2 resolves to c2's index).
            var landingIndex = i + 1;
            // Advances only across tiles whose top lies inside r's band, that is, tiles on the
            // same row. Example: with A(0,0,100,50), B(100,0,100,50), C(0,50,200,50) and the
            // cursor at (150,25), A's centre 50 is passed, B's centre 150 is not right of the
            // cursor, and C's top 50 is outside the band, so the result is 2. At (120,25), B's
            // centre wins and the result is 1.
            while (landingIndex < tiles.Count
                   && tiles[landingIndex].Y < r.Bottom
                   && tiles[landingIndex].Y >= r.Y)
            {
                // Next tile is in the same row as `r`.
                if (cursorX < tiles[landingIndex].CentreX) return landingIndex;
                landingIndex += 1;
            }
            // Reaching this line means the cursor is right of every same-row centre, so the drop
            // goes after the row's last tile; that is the first index of the next row, or Count.
            return landingIndex;
        }

        // Past the bottom — drop at end.
        return tiles.Count;
    }
}
