/*
 * A pure check on the active strip name, with no state of its own.
 */
using System;

namespace WELVALIX.Core.UI;

/// <summary>
/// Decides whether the top-ribbon left-side header should be hosted in the toolbar row,
/// based on which strip is currently active. The header is omitted on the DISPLAY strip
/// and shown on any other strip.
/// </summary>
public static class TopRibbonVisibilityPolicy
{
    /// <param name="activeInstrument">Current strip (e.g. "DISPLAY", "CONFIG", …).</param>
    /// <returns>True when the header should be shown; false on DISPLAY.</returns>
    public static bool ShouldShowLeftGroup(string activeInstrument)
    {
        // Null or empty counts as a non-DISPLAY strip, so the header shows.
        if (string.IsNullOrEmpty(activeInstrument)) return true;
        // Case is ignored, so "display" also hides the header, but surrounding spaces are not
        // trimmed.
        return !string.Equals(activeInstrument, "DISPLAY", StringComparison.OrdinalIgnoreCase);
    }
}
