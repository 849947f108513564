/*
 * Produces one legend row per curve index from 0 to curveCount − 1, pairing the caller's label
 * with a palette colour that wraps by modulo. A non-positive count or an empty palette yields an
 * empty list, and a null label becomes an empty string.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Builds the list of <see cref="KeyLRow"/> records from a curve count + a label
/// formatter + a palette. Pure-function: no UI dependencies.
///
/// Palette lookup wraps via modulo past the palette's count.
/// </summary>
public static class KeyLRowsBuilder
{
    public static IReadOnlyList<KeyLRow> Build(
        int curveCount,
        Func<int, string> labelForStep,
        IReadOnlyList<string> palette)
    {
        if (curveCount <= 0 || palette.Count == 0)
            return Array.Empty<KeyLRow>();

        var rows = new List<KeyLRow>(curveCount);
        for (int i = 0; i < curveCount; i++)
        {
            string label = labelForStep(i) ?? "";
            string colour = palette[i % palette.Count];
            rows.Add(new KeyLRow(i, label, colour));
        }
        return rows;
    }
}
