namespace WELVALIX.Core.UI.Cursors;

/// <summary>Cursor identity.</summary>
public enum CursorId { AX, BX, AY, BY }
