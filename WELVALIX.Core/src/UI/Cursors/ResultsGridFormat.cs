/*
 * Render formats for a results grid: raw, engineering (SI unit) or engineering locked to the axis unit.
 */
namespace WELVALIX.Core.UI.Cursors;

/// <summary>Render format selected by a parameter SELECT card. The ordinal
/// range is 0..2.</summary>
public enum ResultsGridFormat
{
    Raw,
    Engineering,
    EngineeringLockedUnit,
}
