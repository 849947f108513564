/*
 * A tile's width in grid columns and its height in rows, one row by default.
 */
namespace WELVALIX.Core.UI;

public readonly record struct TileSize(int Cols, int Rows = 1);
