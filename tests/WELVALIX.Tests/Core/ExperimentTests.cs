// ExperimentFile load/save with its legacy migrations, and InstrumentLibrary / PillDirectory
// bookkeeping. Also the shipped instruments/ descriptors read by DescriptorLoader (and its
// bad-file skip), which the descriptor-aware InstrumentLibrary.AddInstrument uses.
using WELVALIX.Core.Experiments;
using WELVALIX.Core.Instruments;

namespace WELVALIX.Tests.Core;

public sealed class ExperimentTests
{
    /// <summary>
    /// A file in the older shape: instruments with no palette slot, a 12-slot action strip, an
    /// 8-slot info strip, and pills for modules that loading either drops (p_dev, p_csv, p_spa,
    /// p_ghost) or keeps.
    /// </summary>
    private const string LegacyExperiment = """
        {"name": "legacy",
         "instruments": [{"id": "w1", "instrumentType": "WELVALIX100"},
                         {"id": "d1", "instrumentType": "DMM"}],
         "workspace": {"actionStrip": {"slots": ["p_new", "p_dev", "p_basic", "p_csv", "", "", "", "", "", "", "", ""]},
                       "infoStrip": {"slots": ["p_spa", "", "", "", "", "", "", ""]}},
         "pillDirectory": {"pills": [
           {"uniqueId": "p_new", "instrumentId": "w1", "moduleId": "welvalix.new-test"},
           {"uniqueId": "p_dev", "instrumentId": "w1", "moduleId": "welvalix.device-type"},
           {"uniqueId": "p_basic", "instrumentId": "w1", "moduleId": "welvalix.basic"},
           {"uniqueId": "p_csv", "instrumentId": "w1", "moduleId": "welvalix.csv-browser"},
           {"uniqueId": "p_spa", "instrumentId": "epic.experiment", "moduleId": "spa.displayed-results"},
           {"uniqueId": "p_ghost", "instrumentId": "w1", "moduleId": "welvalix.ghost"}]}}
        """;

    /// <summary>
    /// Maps each strip slot to the module id of the pill it names, leaving empty slots as "".
    /// Single throws if a slot names a missing or duplicated pill, so a dangling slot fails the
    /// test.
    /// </summary>
    private static string[] Modules(Experiment exp, string[] slots) => slots
        .Select(id => id == "" ? "" : exp.PillDirectory.Pills.Single(p => p.UniqueId == id).ModuleId)
        .ToArray();

    [Fact]
    public void LegacyExperimentLoadsMigratedAndSavesStable()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("experiments", "legacy.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, LegacyExperiment);

        var exp = ExperimentFile.Load(path);

        // Loading assigns palette slots in instrument order.
        Assert.Equal([0, 1], exp.Instruments.Select(i => i.PaletteSlot));
        Assert.DoesNotContain(exp.PillDirectory.Pills, p => p.UniqueId is "p_dev" or "p_csv" or "p_spa" or "p_ghost");
        string[] actionStrip =
        [
            "welvalix.basic", "epic.connect", "welvalix.compare", "welvalix.auto-freeze", "welvalix.mode-author",
            "welvalix.mode", "welvalix.prev-pin", "welvalix.uut-update", "welvalix.uut-open", "welvalix.uut-new",
            "welvalix.open-test", "welvalix.new-test",
        ];
        // The legacy slot order is not kept. The strip is rebuilt to these twelve modules, with
        // welvalix.new-test moving from the first slot to the last.
        Assert.Equal(actionStrip, Modules(exp, exp.Workspace!.ActionStrip!.Slots));
        Assert.Equal(
            ["epic.comms", "epic.connected-units", "welvalix.plan-name", "welvalix.uut-name", "welvalix.serial", "welvalix.cal-status", "", ""],
            Modules(exp, exp.Workspace.InfoStrip!.Slots));
        // Run / pause / stop live in the buffer block, not in a strip.
        Assert.Equal(3, exp.PillDirectory.Pills.Count(p => p.Container == "bufferBlock"));

        // Saving and reloading the migrated experiment must keep the same pill count and action
        // strip, so an already migrated file comes back unchanged.
        var resaved = tmp.Sub("out", "legacy.json");
        ExperimentFile.Save(resaved, exp);
        var again = ExperimentFile.Load(resaved);
        Assert.Equal(exp.PillDirectory.Pills.Count, again.PillDirectory.Pills.Count);
        Assert.Equal(actionStrip, Modules(again, again.Workspace!.ActionStrip!.Slots));
    }

    [Fact]
    public void AddingAndRemovingInstrumentsKeepsPillsAndChannelNumbersInStep()
    {
        // RepoRoot.Find locates the checkout so that the shipped descriptors are used.
        var descriptors = DescriptorLoader.LoadAll(Path.Combine(RepoRoot.Find(), "instruments"));
        var exp = new Experiment();

        InstrumentLibrary.AddInstrument(exp, "WELVALIX100", descriptors);
        InstrumentLibrary.AddInstrument(exp, "WELVALIX100", descriptors);
        InstrumentLibrary.AddInstrument(exp, "DMM", "d1");

        // The second WELVALIX100 starts at channel 3 because the shipped descriptor gives the
        // first one two channels. The DMM, added by id without descriptors, starts at 1.
        Assert.Equal([1, 3, 1], exp.Instruments.Select(i => i.FirstChannelNumber));
        Assert.Equal([0, 1, 2], exp.Instruments.Select(i => i.PaletteSlot));
        var (first, second) = (exp.Instruments[0].Id, exp.Instruments[1].Id);
        // Each WELVALIX100 added through its descriptor gets 15 pills.
        Assert.Equal(15, exp.PillDirectory.PillsForInstrument(first).Count());
        // Pills are placed into strip slots before removal, so the slot check at the end covers
        // slots that really held removed pills.
        PerInstrumentActionStripPills.Ensure(exp);

        // Index 0 removes the first instrument; index 5 is past the end and leaves the list as it
        // is.
        InstrumentLibrary.RemoveInstrument(exp, 0);
        InstrumentLibrary.RemoveInstrument(exp, 5);

        Assert.Equal([second, "d1"], exp.Instruments.Select(i => i.Id));
        Assert.Empty(exp.PillDirectory.PillsForInstrument(first));
        // Only the removed instrument's pills are gone, and 15 remain in the directory.
        Assert.Equal(15, exp.PillDirectory.Pills.Count);
        // The removed pills' strip slots are freed, so no slot names a pill that is gone.
        Assert.All(exp.Workspace!.ActionStrip!.Slots.Concat(exp.Workspace.InfoStrip!.Slots),
            id => Assert.True(id == "" || exp.PillDirectory.TryGet(id, out _)));
    }

    [Fact]
    public void ShippedDescriptorLoadsFromTheRepoInstrumentsFolder()
    {
        var descriptors = DescriptorLoader.LoadAll(Path.Combine(RepoRoot.Find(), "instruments"));

        // Descriptors are keyed by the instrument type string.
        var d = descriptors["WELVALIX100"];
        Assert.Equal(["voltage", "current"], d.Channels.Select(c => c.Name));
        Assert.Equal("A", d.Channels[1].Unit);
        Assert.True(d.RecordingCapability is { SupportsRun: true, SupportsPause: true, SupportsStop: true });
    }

    [Fact]
    public void BadDescriptorFilesAreSkippedAndTheRestLoad()
    {
        using var tmp = new TempDir();
        // Covers truncated JSON, an object without "instrument", a JSON null and a notes.txt; none
        // of them may stop d_good from loading.
        File.WriteAllText(tmp.Sub("a_broken.json"), "{ \"instrument\": ");
        File.WriteAllText(tmp.Sub("b_nameless.json"), """{ "displayName": "No type" }""");
        File.WriteAllText(tmp.Sub("c_null.json"), "null");
        File.WriteAllText(tmp.Sub("d_good.json"), """{ "instrument": "DMM", "family": "METER" }""");
        File.WriteAllText(tmp.Sub("notes.txt"), "not a descriptor");

        var descriptors = DescriptorLoader.LoadAll(tmp.Path);

        Assert.Equal("METER", Assert.Single(descriptors).Value.Family);
        // A folder that does not exist yields an empty set, not an exception.
        Assert.Empty(DescriptorLoader.LoadAll(tmp.Sub("missing")));
    }
}
