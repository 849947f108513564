/*
 * Trims label text and pads it with one space on each side.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pads pill-label text with one space on each side after trimming it.
/// Null and empty input are returned unchanged.
/// </summary>
public static class PillLabel
{
    public static string? Pad(string? content)
    {
        if (content == null) return null;
        if (content.Length == 0) return content;
        // Whitespace-only text trims to empty and comes back as two spaces.
        return " " + content.Trim() + " ";
    }
}
