/*
 * Hands out palette slot numbers so that each attached instrument takes the lowest swatch no other
 * instrument holds. NextSlot checks 0..Count−1 in ascending order against the set of valid used
 * slots. AssignMissingSlots walks a list in place and passes the whole list back into NextSlot for
 * every out-of-range entry, so each newcomer sees the slots assigned before it.
 */
namespace WELVALIX.Core.Layouts;

/// <summary>
/// Which <see cref="InstrumentPalette"/> swatch a newly attached instrument
/// takes — the lowest one no currently-attached instrument already holds, so
/// the palette's eight swatches are handed out in order
/// (Blue → Green → Red → Orange → Purple → Teal → Pink → Gold, the avatar order)
/// before any swatch assignment repeats.
///
/// <para><b>The sentinel is a value outside the palette
/// (<see cref="Unassigned"/> / <see cref="AssignMissingSlots"/>).</b>
/// Slot 0 is BLUE — a real swatch — so "unassigned" must be distinct from
/// EVERY real slot, not just from nonzero ones. Every value outside
/// [0, <see cref="InstrumentPalette.Count"/>) is treated as unassigned, which
/// gives ONE reassignment primitive: a real swatch is never discarded and no
/// device renegotiates its colour.</para>
/// </summary>
public static class PaletteSlotAllocator
{
    /// <summary>The value that means "assign me a slot". Deliberately NOT 0:
    /// 0 is Blue, a valid result (the lowest unused swatch when the device
    /// arrives first).</summary>
    public const int Unassigned = -1;

    /// <summary>The palette slot a new instrument takes — the lowest-numbered
    /// swatch (0..<see cref="InstrumentPalette.Count"/> − 1, ascending) no
    /// <paramref name="usedSlots"/> entry already holds. A used slot outside
    /// that range (e.g. a stale persisted value about to be replaced) is
    /// ignored rather than skipped past.</summary>
    public static int NextSlot(System.Collections.Generic.IEnumerable<int> usedSlots)
    {
        // Out-of-range entries, Unassigned included, are filtered out, so they neither block a
        // slot nor count as taken. Duplicates collapse in the set.
        var used = new System.Collections.Generic.HashSet<int>();
        foreach (int s in usedSlots)
            if (s >= 0 && s < InstrumentPalette.Count) used.Add(s);
        // For example, used {0, 2, -1} gives 1. Used {0..7} finds no free slot and falls through
        // to 0.
        for (int i = 0; i < InstrumentPalette.Count; i++)
            if (!used.Contains(i)) return i;
        return 0;   // all 8 taken — the palette wraps, reusing Blue
    }

    /// <summary>The single reassignment primitive: replace every slot that is NOT
    /// a real swatch — the <see cref="Unassigned"/> sentinel or any other value
    /// outside [0, <see cref="InstrumentPalette.Count"/>) — with the lowest free
    /// swatch <i>among the real ones in the same collection</i>
    /// (<see cref="NextSlot"/>), so a newcomer lands on a hue nothing in the
    /// space holds rather than re-picking a device's colour.
    /// Call AFTER every keeper is in place: a real slot already in the
    /// collection is kept, not reassigned.</summary>
    public static void AssignMissingSlots(System.Collections.Generic.IList<int> slots)
    {
        // Entries are fixed left to right, and the list is changed as it goes. So {0, -1, 2, -1}
        // becomes {0, 1, 2, 3}, because the second -1 sees the 1 just written. Valid entries are
        // never changed, even duplicates like {1, 1}.
        for (int i = 0; i < slots.Count; i++)
            if (slots[i] < 0 || slots[i] >= InstrumentPalette.Count)
                slots[i] = NextSlot(slots);
    }
}
