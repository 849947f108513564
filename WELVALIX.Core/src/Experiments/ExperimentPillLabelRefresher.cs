/*
 * Rewrites the stored labels of instrument pills from the catalogue. For each pill, Refresh finds
 * its owning instrument row by Id and the catalogue kind with the same ModuleId for that row's
 * type, then overwrites the label; a pill lacking either match is left alone.
 */
using System.Linq;
using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// F-K1: recomputes each persisted instrument pill's <see cref="PillRecord.Label"/> from the catalogue
/// and the live instrument set, WITHOUT rehydrating renderers. Runs on experiment load and after every
/// instrument Add/Remove/Edit so the pill WORKSPACE stays truthful while the renderer pool stays absent.
///
/// <para>Catalogue-served (<c>BoundToInstrument</c>, static) pills compute <c>{Product} {Type} — {Name}</c>
/// via <see cref="PillBannerLabel.Compute"/>. System pills have a runtime-content label that cannot be
/// catalogue-computed; they are LEFT as loaded. Escape labels are per-instance by design and are never touched.</para>
/// </summary>
public static class ExperimentPillLabelRefresher
{
    public static void Refresh(Experiment experiment)
    {
        // The total instrument count goes into every label computation, so adding or removing any
        // instrument can change every pill's label.
        int total = experiment.Instruments.Count;
        foreach (var pill in experiment.PillDirectory.Pills)
        {
            // A pill whose InstrumentId matches no row, such as a system pill, is skipped here.
            var conn = experiment.Instruments.FirstOrDefault(i =>
                string.Equals(i.Id, pill.InstrumentId, System.StringComparison.OrdinalIgnoreCase));
            if (conn is null) continue;

            var kind = PillCatalogueRegistry
                .KindsForInstrument(conn.InstrumentType)
                .FirstOrDefault(k => string.Equals(k.ModuleId, pill.ModuleId, System.StringComparison.OrdinalIgnoreCase));
            if (kind is null) continue; // system pill, or a module the catalogue no longer declares

            pill.Label = PillBannerLabel.Compute(kind.DefaultLabel, total, conn.FriendlyName, conn.InstrumentType);
        }
    }
}
