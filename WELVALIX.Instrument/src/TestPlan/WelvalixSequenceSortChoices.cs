/*
 * Lists the eight sequence-sort combo rows, each pairing a label with a primary direction and a
 * flag for descending secondary order. It also works out once which row is selected by default.
 * Every primary direction appears twice, once per secondary order.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>One row in WELVALIX's sequence-sort combo: display text plus the
/// primary direction and secondary order it maps to.</summary>
public sealed record WelvalixSequenceSortChoice(
    string Label, WelvalixSequencePrimaryDirection Primary, bool SecondaryDescending);

/// <summary>
/// WELVALIX's sequence-sort option list with the default selection: the
/// "Top to Bottom priority then Left to Right" row. Pure metadata.
/// </summary>
public static class WelvalixSequenceSortChoices
{
    /// <summary>
    /// Row order is the order shown in the combo. All is declared before DefaultIndex, and static
    /// initializers run in textual order, so the list is already filled when ResolveDefaultIndex
    /// runs.
    /// </summary>
    public static readonly IReadOnlyList<WelvalixSequenceSortChoice> All =
    [
        new("Left to Right priority then Top to Bottom",
            WelvalixSequencePrimaryDirection.LeftToRight, false),
        new("Left to Right priority then Bottom to Top",
            WelvalixSequencePrimaryDirection.LeftToRight, true),
        new("Right to Left priority then Top to Bottom",
            WelvalixSequencePrimaryDirection.RightToLeft, false),
        new("Right to Left priority then Bottom to Top",
            WelvalixSequencePrimaryDirection.RightToLeft, true),
        new("Top to Bottom priority then Left to Right",
            WelvalixSequencePrimaryDirection.TopToBottom, false),
        new("Top to Bottom priority then Right to Left",
            WelvalixSequencePrimaryDirection.TopToBottom, true),
        new("Bottom to Top priority then Left to Right",
            WelvalixSequencePrimaryDirection.BottomToTop, false),
        new("Bottom to Top priority then Right to Left",
            WelvalixSequencePrimaryDirection.BottomToTop, true),
    ];

    /// <summary>Index of the default-selected combo item (the Top→Bottom,
    /// then Left→Right option) — the out-of-the-box sort.</summary>
    public static int DefaultIndex { get; } = ResolveDefaultIndex();

    /// <summary>
    /// Finds the row by its values rather than a fixed index, so reordering the list keeps the same
    /// default; with the list above it returns 4, and 0 only if no TopToBottom ascending row
    /// exists.
    /// </summary>
    private static int ResolveDefaultIndex()
    {
        for (int i = 0; i < All.Count; i++)
        {
            if (All[i].Primary == WelvalixSequencePrimaryDirection.TopToBottom
                && !All[i].SecondaryDescending)
            {
                return i;
            }
        }
        return 0;
    }
}
