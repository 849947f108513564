/*
 * Decides whether the graph title box shows the configured title, a fallback or nothing.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Computes the display state for the editable graph title box.
/// </summary>
public static class GraphTitleBoxHelper
{
    /// <summary>
    /// Returns (visible, text, isFallback) from the raw config title string.
    /// <para>
    /// The config title is shown when non-blank; otherwise the fallback is shown
    /// when non-blank; otherwise the box is hidden.
    /// </para>
    /// </summary>
    public static (bool visible, string text, bool isFallback) GetDisplayState(
        string? graphTitle, string? fallback)
    {
        // Whitespace-only titles count as blank, but a non-blank title is returned as given,
        // surrounding spaces included.
        if (!string.IsNullOrWhiteSpace(graphTitle))
            return (true, graphTitle!, false);

        if (!string.IsNullOrWhiteSpace(fallback))
            return (true, fallback!, true);

        // When the box is hidden the text is empty rather than null, so callers can read it
        // without a null check.
        return (false, "", false);
    }
}
