/*
 * Builds an experiment named "WELVALIX" holding one serial connection for the given instrument id, then
 * runs the two pill Ensure helpers on it before returning it.
 */
using WELVALIX.Core.Comms;
using WELVALIX.Core.Experiments;
using WELVALIX.Instrument.Manager;

namespace WELVALIX.App.Welvalix;

/// <summary>
/// Builds the experiment holding the single WELVALIX instrument, typed by its
/// <see cref="WelvalixVariantTag"/>, with the system and action-strip pills ensured.
/// </summary>
public static class WelvalixShellExperiment
{
    public static Experiment Build(string instrumentId, WelvalixVariantTag variant)
    {
        var experiment = new Experiment { Name = "WELVALIX" };
        // InstrumentType is the variant's enum member name, so renaming an enum member changes
        // this stored value.
        experiment.Instruments.Add(new ConnectionConfig
        {
            Id = instrumentId,
            InstrumentType = variant.ToString(),
            FriendlyName = "WELVALIX",
            Transport = "serial"
        });
        ExperimentSystemPills.Ensure(experiment);
        PerInstrumentActionStripPills.Ensure(experiment);
        return experiment;
    }
}
