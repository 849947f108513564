/*
 * Makes sure every instrument row of an experiment has the strip pills its catalogue declares: a
 * record per Action Strip and Info Strip kind, placed in the first free slot of its strip when it
 * is not placed yet. Like ExperimentSystemPills it only adds; pills already placed keep their slot.
 */
using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Experiments;

public static class PerInstrumentActionStripPills
{
    public static void Ensure(Experiment experiment)
    {
        var pillDir = experiment.PillDirectory;
        var workspace = experiment.Workspace ??= new WorkspaceLayout();
        var actionStrip = workspace.ActionStrip ??= ActionStripLayout.Default();
        var infoStrip = workspace.InfoStrip ??= InfoStripLayout.Default();

        foreach (var instrument in experiment.Instruments)
        {
            foreach (var kind in PillCatalogueRegistry.KindsForInstrument(instrument.InstrumentType))
            {
                bool toInfo = string.Equals(kind.Container, "infoStrip", StringComparison.OrdinalIgnoreCase);
                if (!toInfo && !string.Equals(kind.Container, "actionStrip", StringComparison.OrdinalIgnoreCase))
                    continue;
                var record = pillDir.PillsForInstrument(instrument.Id).FirstOrDefault(p => p.ModuleId == kind.ModuleId)
                             ?? pillDir.AddInstrumentPills(instrument.Id, new[] { kind })[0];
                record.Container = kind.Container;

                string[] slots = toInfo ? infoStrip.Slots : actionStrip.Slots;
                if (slots.Contains(record.UniqueId)) continue;
                int free = Array.IndexOf(slots, "");
                if (free < 0) continue;
                if (toInfo) infoStrip.PlaceAt(free, record.UniqueId);
                else actionStrip.PlaceAt(free, record.UniqueId);
            }
        }
    }
}
