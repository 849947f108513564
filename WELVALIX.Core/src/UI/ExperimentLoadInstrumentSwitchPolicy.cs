/*
 * Decides which instrument, if any, the panel and tab should switch to after an experiment Load.
 * The checks run in a fixed order: an active Display instrument blocks the switch, a missing new
 * first type blocks it, and an unchanged type blocks it. Only after all three is the new type
 * returned.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Decides whether a completed Load should auto-switch the active
/// instrument panel (and its visible tab) to match the loaded Chain's
/// first module, rather than leaving a previously-selected tab behind
/// when the loaded Chain's first module changed.
/// </summary>
/// <remarks>
/// Pure-function extraction (same shape as ElapsedClockDecider): decides
/// WITHOUT a WinForms dependency, so the tab-switch policy matrix is
/// headless-testable.
/// </remarks>
public static class ExperimentLoadInstrumentSwitchPolicy
{
    /// <summary>
    /// The pure-Display instrument name. While it is active, a Load never
    /// switches the tab.
    /// </summary>
    public const string DisplayInstrument = "DISPLAY";

    /// <summary>
    /// Returns the instrument name the panel+tab selector should switch to
    /// after a Load, or null for no change.
    /// </summary>
    /// <param name="currentActiveInstrument">The active instrument before the switch.</param>
    /// <param name="firstInstrumentTypeBefore">The first module's instrument type before the Load.</param>
    /// <param name="firstInstrumentTypeAfter">The first module's instrument type after the Load — null/empty ⇒ no change.</param>
    public static string? Decide(
        string? currentActiveInstrument,
        string? firstInstrumentTypeBefore,
        string? firstInstrumentTypeAfter)
    {
        // Checked first, so Display stays active even when the loaded first module changed.
        if (string.Equals(currentActiveInstrument, DisplayInstrument, StringComparison.OrdinalIgnoreCase))
            return null;

        if (string.IsNullOrEmpty(firstInstrumentTypeAfter)) return null;

        // The comparison ignores case, so "spa" before and "SPA" after count as unchanged. A null
        // before never equals a non-empty after, so a Load with no previous first module does
        // switch.
        if (string.Equals(firstInstrumentTypeBefore, firstInstrumentTypeAfter, StringComparison.OrdinalIgnoreCase))
            return null;

        // Returned with its original casing; for example, "SPA" before and "DMM" after gives
        // "DMM".
        return firstInstrumentTypeAfter;
    }
}
