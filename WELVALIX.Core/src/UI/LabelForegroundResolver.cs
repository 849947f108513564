/*
 * Decides a label's active state from its colour string alone: only the exact inactive grey code
 * marks it inactive.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Resolves whether a per-element chart label (X title, Y title, ticks, or Key-L text) is
/// in its active colour or its inactive colour. Active and inactive are distinguished
/// solely by colour: inactive = the standard inactive grey (#757575).
/// Pure-function — no UI dependencies.
/// </summary>
public static class LabelForegroundResolver
{
    /// <summary>
    /// Returns true when the label should render in its active colour. Empty / null
    /// <paramref name="textColour"/> is treated as "no override" and counts as active;
    /// otherwise the label is active unless its colour is the inactive grey
    /// (<c>#757575</c>, compared case-insensitively).
    /// </summary>
    public static bool IsActive(string textColour)
    {
        // A whitespace-only string is not empty, so it falls through to the comparison and counts
        // as active.
        if (string.IsNullOrEmpty(textColour))
            return true;
        // Only this exact seven-character form matches. Other spellings of the same grey, or
        // values with surrounding spaces, count as active.
        return !string.Equals(textColour, "#757575", StringComparison.OrdinalIgnoreCase);
    }
}
