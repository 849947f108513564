/*
 * Tile layout choices: axis direction, left or right bias, full or half width.
 */
namespace WELVALIX.Core.UI;

public enum TileAxis { Vertical, Horizontal }

public enum TileBias { None, LeftWeighted, RightWeighted }

public enum TileWidthKind { Full, Half }
