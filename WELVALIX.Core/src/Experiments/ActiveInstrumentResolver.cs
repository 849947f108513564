/*
 * Picks the active instrument type by position: the first row of Instruments decides, so
 * reordering that list changes which instrument the right panel serves.
 */
using WELVALIX.Core.Experiments;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// Resolves the single active instrument for the connection-scoped right panel (ADR-0006): the
/// first experiment instrument row - the same rule <c>EditorWindow.OnStart</c> uses to pick the
/// instrument panel - or <c>""</c> when the experiment has no instruments yet. One-line helper, no DI.
/// </summary>
public static class ActiveInstrumentResolver
{
    /// <summary>The instrument type of the first connection-config row, or <c>""</c> when none.</summary>
    public static string FromExperiment(Experiment experiment)
    {
        // A null experiment, an empty instrument list and a first row with a null type all come
        // back as "", never null.
        if (experiment == null) return "";
        if (experiment.Instruments.Count == 0) return "";
        return experiment.Instruments[0].InstrumentType ?? "";
    }
}
