namespace WELVALIX.Core.UI;

/// <summary>
/// One row in the Key-L popout list: a curve's step index, its label (e.g. "-2.0V") and
/// its palette colour.
/// </summary>
public sealed record KeyLRow(int Step, string Label, string ColourHex);
