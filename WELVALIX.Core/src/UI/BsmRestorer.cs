/*
 * Replays saved ribbon placements and ring flags onto a ButtonStateManager. Each entry becomes one
 * setter call, so the manager raises PlacementChanged or StateChanged just as it would for a user
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Core.UI;

/// <summary>
/// Pure helpers that restore persisted ribbon placements / visibility rings onto a
/// <see cref="ButtonStateManager"/>.
/// </summary>
public static class BsmRestorer
{
    /// <summary>
    /// For each <c>(name, placementName)</c> pair, parse the name into a <see cref="RibbonPlacement"/>
    /// and apply it with <see cref="ButtonStateManager.SetPlacement"/>.
    /// Malformed entries are skipped rather than thrown up the stack, so a mistyped enum string in a
    /// hand-edited settings file does not drop the whole batch.
    /// </summary>
    public static void RestorePlacements(ButtonStateManager bsm, IDictionary<string, string> placements)
    {
        if (placements is null) return;
        // The entries are copied with ToList first, so a handler that edits the source map while
        // an event is raised cannot break this loop.
        foreach (var kv in placements.ToList())
        {
            // Enum.TryParse here is case-sensitive and also accepts numeric strings, so "1"
            // applies whichever placement has that value; SetPlacement fires its event even when
            // the placement is unchanged.
            if (Enum.TryParse<RibbonPlacement>(kv.Value, out var parsed))
                bsm.SetPlacement(kv.Key, parsed);
        }
    }

    /// <summary>
    /// For each <c>(name, solid)</c> pair, call <see cref="ButtonStateManager.SetRing"/>. SetRing
    /// maps toolbar buttons to None/TopRibbon placements and stores the ring for everything else.
    /// </summary>
    public static void RestoreRings(ButtonStateManager bsm, IDictionary<string, bool> rings)
    {
        if (rings is null) return;
        foreach (var kv in rings.ToList())
            bsm.SetRing(kv.Key, kv.Value);
    }
}
