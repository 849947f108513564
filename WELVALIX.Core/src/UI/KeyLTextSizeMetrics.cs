/*
 * Maps a text-size mode to font size and column widths from a fixed four-entry table, and advances
 * the mode for the size toggle. Get and Cycle treat out-of-range modes differently, so callers may
 * pass any int.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Four-step text-size cycle for the Key-L popout: 9 / 11 / 13 / 15 px on the value column,
/// with matching value and label column widths.
///
/// Cycle order (Small → Medium → Large → XLarge → wrap to Small):
///   mode 0: <c>9 px</c>
///   mode 1: <c>11 px</c>
///   mode 2: <c>13 px</c>
///   mode 3: <c>15 px</c>
///
/// Pure-function: no UI dependencies.
/// </summary>
public static class KeyLTextSizeMetrics
{
    private static readonly Metrics[] Table =
    {
        new(FontSize: 9,  ValueColumnWidth: 58, LabelColumnWidth: 54),
        new(FontSize: 11, ValueColumnWidth: 65, LabelColumnWidth: 60),
        new(FontSize: 13, ValueColumnWidth: 78, LabelColumnWidth: 72),
        new(FontSize: 15, ValueColumnWidth: 91, LabelColumnWidth: 84),
    };

    public sealed record Metrics(double FontSize, double ValueColumnWidth, double LabelColumnWidth);

    public static Metrics Get(int mode)
    {
        // Out-of-range modes are clamped: −3 reads the 9 px row and 7 reads the 15 px row.
        if (mode < 0) mode = 0;
        if (mode >= Table.Length) mode = Table.Length - 1;
        return Table[mode];
    }

    public static int Cycle(int mode)
    {
        // An out-of-range mode restarts the cycle, so Cycle(9) returns 1. Cycle(3) wraps to 0.
        if (mode < 0 || mode >= Table.Length) mode = 0;
        return (mode + 1) % Table.Length;
    }
}
