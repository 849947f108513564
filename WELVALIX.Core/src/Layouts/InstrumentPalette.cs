/*
 * Maps palette slot numbers to eight fixed hex colour strings; PaletteSlotAllocator decides which
 * slot each instrument gets. HexAt reads a slot directly, and an index outside 0..7 throws
 * IndexOutOfRangeException. HexForIndex wraps any index onto the eight swatches: 9 gives 9 % 8 =
 * 1, the second swatch, and -3 gives the first.
 */
namespace WELVALIX.Core.Layouts;

/// <summary>
/// The fixed, ordered accent set every instrument can be assigned (see
/// <see cref="PaletteSlotAllocator"/>): <b>a hex IS the instrument's
/// identity</b>. The same swatch paints everything belonging to one
/// instrument, so two things in the same colour can only ever be the same
/// device.
///
/// The order is the avatar identity order: WELVALIX 1 (Blue) → 2 (Green) →
/// 3 (Red) → 4 (Orange) → 5 (Purple) → 6 (Teal) → 7 (Pink) → 8 (Gold).
/// </summary>
public static class InstrumentPalette
{
    /// <summary>
    /// Order matters: slot numbers from PaletteSlotAllocator index straight into this array, and
    /// Count is its length.
    /// </summary>
    static readonly string[] _hexes =
    {
        "#3A8AFF",   // WELVALIX 1 — Blue
        "#4ABA6A",   // WELVALIX 2 — Green
        "#D04A60",   // WELVALIX 3 — Red
        "#E8A040",   // WELVALIX 4 — Orange
        "#9A60D0",   // 5 — Purple
        "#3AB8B8",   // 6 — Teal
        "#E060B0",   // 7 — Pink
        "#D0D050",   // 8 — Gold
    };

    /// <summary>How many distinct accents the instrument space can assign
    /// before one repeats. A ninth instrument reuses the first swatch.</summary>
    public static int Count => _hexes.Length;

    /// <summary>The hex for allocator slot <paramref name="i"/>
    /// (0 = Blue, 7 = Gold); <paramref name="i"/> must lie in the palette's
    /// range.</summary>
    public static string HexAt(int i) => _hexes[i];

    /// <summary>The hex an instrument assigned palette slot
    /// <paramref name="instrumentIndex"/> paints with — the palette cycles, so
    /// a ninth instrument reuses the first swatch; a negative index gets the
    /// first swatch.</summary>
    public static string HexForIndex(int instrumentIndex)
        => instrumentIndex < 0 ? _hexes[0] : _hexes[instrumentIndex % _hexes.Length];
}
