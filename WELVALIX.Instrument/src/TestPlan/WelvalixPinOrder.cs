/*
 * Reorders a plan's pin list in place so that pins sharing a component key, as computed by the
 * marker builder, form one contiguous block. Blocks keep the order in which their component was
 * first met, and each block is sorted by pin number. An existing non-empty sequence is rewritten
 * to number the pins 1..n in the new order.
 */
using System.Collections.Generic;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Normalizes a plan in-place after pins have been edited (drag, delete, etc.) so that:
/// 1) Pins of the same component stay contiguous in <see cref="WelvalixPlanFile.Pins"/>.
/// 2) Within each component's block, pins are sorted ascending by <see cref="WelvalixPlanPin.PinNumber"/>.
/// 3) If a non-empty <see cref="WelvalixPlanFile.Sequence"/> exists, it is regenerated to reflect the new order.
/// Each component keeps its own pin numbering, and pins stay adjacent by component without
/// changing among-component order.
/// </summary>
public static class WelvalixPinOrder
{
    public static void NormalizeInPlace(WelvalixPlanFile? plan)
    {
        // Fewer than two pins cannot be out of order, and in that case the sequence is left
        // untouched too.
        if (plan is null || plan.Pins.Count < 2) return;

        // Group preserving first-seen component order, then sort by PinNumber within each component.
        var groups = new Dictionary<string, List<WelvalixPlanPin>>(System.StringComparer.Ordinal);
        var groupOrder = new List<string>();
        foreach (var pin in plan.Pins)
        {
            var key = WelvalixPinMarkerBuilder.ComponentKey(pin);
            if (!groups.TryGetValue(key, out var list))
            {
                list = [];
                groups[key] = list;
                groupOrder.Add(key);
            }
            list.Add(pin);
        }

        var ordered = new List<WelvalixPlanPin>(plan.Pins.Count);
        foreach (var key in groupOrder)
        {
            var list = groups[key];
            // List.Sort is not stable, so pins with equal PinNumber in one component may swap
            // their relative order.
            list.Sort(static (a, b) => a.PinNumber.CompareTo(b.PinNumber));
            ordered.AddRange(list);
        }

        // Clearing and refilling keeps the same list instance, so anything holding plan.Pins sees
        // the new order.
        plan.Pins.Clear();
        plan.Pins.AddRange(ordered);

        // Regenerate sequence to reflect the new pin order, only if a non-empty sequence exists.
        if (plan.Sequence.Count > 0)
        {
            // Prior entries are discarded entirely, and the rebuilt sequence covers every pin in
            // the new order.
            plan.Sequence.Clear();
            for (int i = 0; i < ordered.Count; i++)
            {
                // Numbering starts at 1, so the third pin in the new order gets Sequence 3.
                plan.Sequence.Add(new WelvalixPlanSequenceEntry { Sequence = i + 1, Uid = ordered[i].Uid });
            }
        }
    }
}
