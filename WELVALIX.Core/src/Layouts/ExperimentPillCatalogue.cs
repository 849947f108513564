using WELVALIX.Core.Layouts.Welvalix;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// The framework-provided space: the <b>Experiment</b> instrument
/// (<c>"epic.experiment"</c>) and its Connect / Comms / Connected Units pills,
/// plus the Run / Pause / Stop buffer controls.
///
/// <para>
/// These are framework concepts rather than internals of any one instrument,
/// so they are built into the framework, just as <see cref="WelvalixPillCatalogue"/>
/// declares the WELVALIX's own pills. <see cref="PillDirectory"/> and
/// <see cref="PillPlacement"/> are catalogue-agnostic — they operate on whatever
/// <see cref="PillKind"/>s the caller passes in.
/// </para>
/// </summary>
public static class ExperimentPillCatalogue
{
    /// <summary>
    /// The instrument-id the framework uses for the experiment-scope pills.
    /// </summary>
    public const string SystemInstrumentId = "epic.experiment";

    /// <summary>The framework-provided pill kinds — Experiment's controls.</summary>
    public static IReadOnlyList<PillKind> Kinds() =>
    [
        new PillKind(ChannelTag: null, ModuleId: "epic.connect", DefaultLabel: "Connect") { Container = "actionStrip" },
        new PillKind(ChannelTag: null, ModuleId: "epic.comms", DefaultLabel: "Comms") { Container = "infoStrip" },
        new PillKind(ChannelTag: null, ModuleId: "epic.connected-units", DefaultLabel: "Connected Units") { Container = "infoStrip" },
        new PillKind(ChannelTag: null, ModuleId: "epic.run", DefaultLabel: "Run") { Container = "bufferBlock" },
        new PillKind(ChannelTag: null, ModuleId: "epic.pause", DefaultLabel: "Pause") { Container = "bufferBlock" },
        new PillKind(ChannelTag: null, ModuleId: "epic.stop", DefaultLabel: "Stop") { Container = "bufferBlock" },
    ];
}
