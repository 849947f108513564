/*
 * Render formats for a results grid: raw, SI unit or axis-tick style.
 */
namespace WELVALIX.Core.UI.Cursors;

/// <summary>Render format selected by a parameter SELECT card. The ordinal
/// range is 0..2.</summary>
public enum ResultsGridFormat
{
    Raw,
    SIUnit,
    AxisTick,
}
