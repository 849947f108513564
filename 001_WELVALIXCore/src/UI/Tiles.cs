/*
 * Tile layout choices: axis direction, left or right bias, full or half width.
 */
namespace WELVALIX.Core.UI;

public enum TileAxis { Vertical, Horizontal }

public enum TileBias { Left, Right }

public enum TileWidthKind { Full, Half }
