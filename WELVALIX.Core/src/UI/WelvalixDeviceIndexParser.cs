/*
 * Turns an address string, with its type prefix already removed, into an unsigned index, and
 * reports failure instead of throwing.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Card tiles now display "Device M" / "Ch N" using the
/// USER's halves-grouping from settings.json, not a fixed offset 0 / 10
/// adder. This parser converts the numeric portion of an Address
/// into its zero-based numeric index so MainWindow can hand it off to
/// the active GroupingMap and resolve the right display label.
///
/// Callers strip the instrument-type prefix ("device" / "ch") before parse.
/// A null / empty / whitespace-only string returns false (no index known).
///
/// Lives in WELVALIX.Core (not WELVALIX.App) so the unit-test project can reference
/// it directly without dragging in the WPF entry-point binary.
/// </summary>
public static class WelvalixDeviceIndexParser
{
    /// <summary>
    /// Parses the trimmed numeric Address into its zero-based index.
    /// Returns false on null / empty / non-numeric input.
    /// </summary>
    public static bool TryParse(string? address, out uint index)
    {
        // Set before any check so that every false return leaves index at 0.
        index = 0;
        if (string.IsNullOrWhiteSpace(address)) return false;
        // Surrounding spaces are trimmed, so " 12 " yields 12; a negative number such as -1, a
        // value above uint.MaxValue or any non-digit text fails.
        return uint.TryParse(address.Trim(), out index);
    }
}
