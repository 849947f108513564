namespace WELVALIX.Core.UI;

/// <summary>
/// One row of the Key-L popout cursor read-out. Carries the per-curve interpolated values
/// plus derived quantities at the current X / Y reference lines.
///
/// Fields per row:
///   • Step / ColourHex / Label — the curve's step index, palette colour and step label
///   • Xa / Xb — the curve's Y value interpolated at the Xa / Xb reference lines
///   • XbMinusXa — Xb's Y value minus Xa's Y value
///   • Ya / Yb — the curve's X value interpolated at the Ya / Yb reference lines
///   • YbMinusYa — Yb's X value minus Ya's X value
///   • Hfe / Va — optional derived quantities
///
/// A member is null when its value could not be computed (reference line unset or outside
/// the curve's range).
/// </summary>
public sealed record KeyLRowData(
    int Step,
    string ColourHex,
    string Label,
    double? Xa,
    double? Xb,
    double? XbMinusXa,
    double? Ya,
    double? Yb,
    double? YbMinusYa,
    double? Hfe = null,
    double? Va = null);
