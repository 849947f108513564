/*
 * Reads and writes experiment JSON files. Load deserialises the file, then normalises the result
 * in a fixed order: it fills missing palette slots, purges retired pill data, ensures the system
 * and per-instrument Action Strip pills, and finally fixes the Action Strip order. Save writes the
 * object as indented JSON, creating the folder first.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Experiments;

public static class ExperimentFile
{
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static Experiment Load(string path)
    {
        // A missing or blank file returns a fresh Experiment that skips all of the normalisation
        // steps below.
        if (!File.Exists(path)) return new Experiment();
        var json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json)) return new Experiment();
        var exp = JsonSerializer.Deserialize<Experiment>(json, _options) ?? new Experiment();

        // Assign palette slots to instruments that loaded without one. The same type
        // appearing twice gets two distinct slots.
        var takenSlots = exp.Instruments.Select(i => i.PaletteSlot).ToList();
        // The slot list is filled in place and copied back by index, so it must stay aligned
        // one-to-one with Instruments.
        PaletteSlotAllocator.AssignMissingSlots(takenSlots);
        for (int i = 0; i < exp.Instruments.Count; i++)
        {
            exp.Instruments[i].PaletteSlot = takenSlots[i];
        }

        // The ensure steps below run only after every purge has finished.
        LegacyPillMigration.PurgeLegacyDeviceType(exp);
        LegacyPillMigration.PurgeAspirationalWelvalixKinds(exp);
        LegacyPillMigration.PurgeRetiredCsvBrowser(exp);
        LegacyPillMigration.PurgeRetiredSpaDisplayedResults(exp);
        ExperimentSystemPills.Ensure(exp);
        PerInstrumentActionStripPills.Ensure(exp);
        LegacyPillMigration.EnsureWelvalixActionStripOrder(exp);
        return exp;
    }

    public static void Save(string path, Experiment experiment)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so the folder check is skipped and the file is
        // written relative to the working directory.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(experiment, _options);
        File.WriteAllText(path, json);
    }
}
