/*
 * Decides whether a pill still gets a tray chip by checking its grid placement and whether it
 * appears in the action and information strip maps.
 */
namespace WELVALIX.Core.Layouts;

/// <summary>
/// Pure "does this tray pill need a draggable chip?" predicate: a pill placed
/// on the grid or resident in a strip is not also shown in the tray.
/// </summary>
public static class PillTrayVisibility
{
    /// <summary>Whether <paramref name="pillId"/> should STILL appear in the tray as a
    /// chip — based on whether the pill itself is placed on the grid or holds a
    /// strip slot, NOT on whether the tab happens to have any other pill placed.
    /// </summary>
    public static bool IsTrayChipVisible(
        string pillId,
        PillPlacement placement,
        IReadOnlyDictionary<string, int> stripSlotByPill)
        => IsTrayChipVisible(pillId, placement, stripSlotByPill, (IReadOnlyDictionary<string, int>?)null);

    /// <summary>Two-strip form: a pill with <b>either</b> strip slot is
    /// strip-resident — never also a tray chip.</summary>
    public static bool IsTrayChipVisible(
        string pillId,
        PillPlacement placement,
        IReadOnlyDictionary<string, int> actionStripSlotByPill,
        IReadOnlyDictionary<string, int>? infoStripSlotByPill)
    {
        // A pill missing from placement reports PillSlot.Unknown, which does not count as placed.
        // It stays visible unless a strip holds it.
        if (placement.SlotOf(pillId).IsPlaced) return false;
        // Only the presence of the key counts; the slot number stored for the pill is never read.
        // The three-argument overload passes null for the information strip, which skips that
        // check.
        if (actionStripSlotByPill.ContainsKey(pillId)) return false;
        if (infoStripSlotByPill != null && infoStripSlotByPill.ContainsKey(pillId)) return false;
        return true;
    }
}
