/*
 * Where a ribbon sits: nowhere, top, bottom or left.
 */
namespace WELVALIX.Core.UI;

public enum RibbonPlacement { None, TopRibbon, BottomRibbon, LeftRibbon }
