namespace WELVALIX.Core.UI;

/// <summary>
/// Run / pause / stop toggle kinds.
/// </summary>
public enum RpsKind { Run, Pause, Stop }
