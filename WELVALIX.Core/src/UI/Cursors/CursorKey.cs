/*
 * Cursor key directions: none, or left, right, up or down.
 */
namespace WELVALIX.Core.UI.Cursors;

public enum CursorKey { None, Left, Right, Up, Down }
