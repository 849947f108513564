/*
 * Makes sure each experiment-level pill kind has a record under the "epic.experiment" owner and
 * sits in the strip its kind declares. Ensure first creates any missing workspace, Action Strip or
 * Info Strip from their defaults, so all three are non-null afterwards. For each kind it reuses or
 * adds the record, syncs its Container, then places it by container: Info Strip, buffer block, or
 * the Action Strip for every other container.
 */
using System;
using System.Linq;
using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Experiments;

/// <summary>Idempotent targeted ensure that the per-experiment system-anchor pills -
/// the <c>.Experiment</c> identity pill (<c>epic.experiment</c> slot) and the singleton
/// <c>.DotNet</c> quit pill (<c>epic.dotnet</c> slot) - exist in the Action Strip. Runs on every
/// experiment load, so existing experiments gain the pills on next open. The wipe-gated seeding
/// lives only in the File &gt; New path (no runtime system-pill
/// reconstruction); this helper adds pills only - it never removes pre-existing ones.</summary>
public static class ExperimentSystemPills
{
    public static void Ensure(Experiment experiment)
    {
        var pillDir = experiment.PillDirectory;
        var workspace = experiment.Workspace ??= new WorkspaceLayout();
        var actionStrip = workspace.ActionStrip ??= ActionStripLayout.Default();
        var infoStrip = workspace.InfoStrip ??= InfoStripLayout.Default();

        foreach (var kind in ExperimentPillCatalogue.Kinds())
        {
            // Existing records are matched by exact, case-sensitive ModuleId, so a record
            // differing only in case counts as missing.
            var existing = pillDir.PillsForInstrument("epic.experiment")
                .FirstOrDefault(p => p.ModuleId == kind.ModuleId);
            var record = existing ?? pillDir.AddInstrumentPills("epic.experiment", new[] { kind })[0];
            bool changedContainer = !string.Equals(record.Container, kind.Container, StringComparison.OrdinalIgnoreCase);
            if (changedContainer) record.Container = kind.Container;

            // Info Strip kinds are removed from the Action Strip and, if not already present, take
            // the first empty ("") Info Strip slot; with no empty slot they stay unplaced.
            if (string.Equals(kind.Container, "infoStrip", StringComparison.OrdinalIgnoreCase))
            {
                actionStrip.Clear(record.UniqueId);
                if (!infoStrip.Slots.Any(s => s == record.UniqueId))
                {
                    int slot = Array.IndexOf(infoStrip.Slots, "");
                    if (slot >= 0) infoStrip.PlaceAt(slot, record.UniqueId);
                }
            }
            else if (string.Equals(kind.Container, "bufferBlock", StringComparison.OrdinalIgnoreCase))
            {
                // Buffer-block records are cleared from both strips only when their container just
                // changed; otherwise their current placement is left as it is.
                if (changedContainer)
                {
                    actionStrip.Clear(record.UniqueId);
                    infoStrip.Clear(record.UniqueId);
                }
            }
            else
            {
                // An existing record that drifted into the wrong strip is relocated to the kind's
                // declared container; its runtime slot (if any) wins otherwise.
                infoStrip.Clear(record.UniqueId);
                // A record is placed only when its id is not already in a slot, so repeated runs
                // never place it twice.
                if (!actionStrip.Slots.Any(s => s == record.UniqueId))
                {
                    int slot = Array.IndexOf(actionStrip.Slots, "");
                    if (slot >= 0) actionStrip.PlaceAt(slot, record.UniqueId);
                }
            }
        }
    }
}
