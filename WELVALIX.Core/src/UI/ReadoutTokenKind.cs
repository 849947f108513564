namespace WELVALIX.Core.UI;

/// <summary>
/// Token kind for readout rendering.
/// </summary>
public enum ReadoutTokenKind { Number, Unit, Separator }
