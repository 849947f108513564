namespace WELVALIX.Core.UI.Cursors;

/// <summary>Cursor identity.</summary>
public enum CursorId { XA, XB, YA, YB }
