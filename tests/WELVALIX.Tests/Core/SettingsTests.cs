// Settings and related files: SystemSettings save/load and SettingsMutator patching, run configs (.utr),
// LanguageManager language packs (languages/*.csv), export file naming and CSV title stamping.
using System.Text.Json;
using WELVALIX.Core.Localization;
using WELVALIX.Core.Models;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.Tests.Core;

public sealed class SettingsTests
{
    [Fact]
    public void SettingsRoundTripAndMutatorPatchesOnlyWhatItChanges()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("system_settings.json");
        // The settings file shipped in the repo must load with these values.
        var shipped = SystemSettings.Load(Path.Combine(RepoRoot.Find(), "settings", "system_settings.json"));
        Assert.Equal((1, "English", 10), (shipped.Version, shipped.General.Language, shipped.Welvalix.SettleCycles));

        // Update on a path with no file yet still produces a file that loads, carrying the new
        // SettleCycles.
        SettingsMutator.Update(path, s => s.Welvalix.SettleCycles = 12);
        var settings = SystemSettings.Load(path);
        settings.General.Language = "deutsch";
        settings.RecentExperimentPaths.Add("/data/a.json");
        settings.RingStates["M10"] = true;
        settings.Welvalix.GoldenMatchPercent = 2.5;
        settings.Save(path);
        // This Update, run after a full Save, must keep every field that Save wrote, as the
        // asserts below check.
        SettingsMutator.Update(path, s => s.Welvalix.WindowMaximised = true);

        var back = SystemSettings.Load(path);
        Assert.Equal((12, "deutsch", 2.5, true), (back.Welvalix.SettleCycles, back.General.Language,
            back.Welvalix.GoldenMatchPercent, back.Welvalix.WindowMaximised));
        Assert.Equal(["/data/a.json"], back.RecentExperimentPaths);
        Assert.True(back.RingStates["M10"]);
        // No path.tmp file may be left behind after the writes.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void MutatorLeavesACorruptSettingsFileAlone()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("system_settings.json");
        File.WriteAllText(path, "{ \"general\": ");

        // Update on unparseable JSON throws a JsonException or a subtype, and leaves the file
        // exactly as it was.
        Assert.ThrowsAny<JsonException>(() => SettingsMutator.Update(path, s => s.General.Language = "x"));

        Assert.Equal("{ \"general\": ", File.ReadAllText(path));
    }

    [Fact]
    public void RunConfigSavesToUtrAndLoadsBack()
    {
        using var tmp = new TempDir();
        var config = new RunConfig { GraphTitle = "Ic", BaseGateOutputMode = "V", SerialID = "S1" };
        config.StepDefinitions.Add(new StepDefinition { Step = 0, Active = 0.25, MaxCurrent = 0.01 });

        // SaveToUtr returns the path it wrote, named UTR_ followed by digits.
        var path = config.SaveToUtr(tmp.Sub("utr"));

        Assert.Matches(@"UTR_\d+\.json$", path);
        var back = RunConfig.LoadFromUtr(path)!;
        // Comparing ToJson output checks the full round trip, including the step list.
        Assert.Equal(config.ToJson(), back.ToJson());
        // Step 0, with Active 0.25 in mode "V", formats as "250 mV".
        Assert.Equal("250 mV", back.FormatStepValue(0));
        File.WriteAllText(path, "{ broken");
        // A broken or missing file gives null instead of an exception.
        Assert.Null(RunConfig.LoadFromUtr(path));
        Assert.Null(RunConfig.LoadFromUtr(tmp.Sub("utr", "missing.json")));
    }

    [Fact]
    public void LanguageManagerTranslatesFromCsvPacks()
    {
        using var tmp = new TempDir();
        var dir = tmp.Sub("languages");
        Directory.CreateDirectory(dir);
        // The pack mixes a header row, quoted and unquoted pairs, a blank line, a line with no
        // comma, and a quoted value that contains a comma.
        File.WriteAllLines(Path.Combine(dir, "deutsch.csv"),
            ["\"English text\",\"Translated text\"", "\"Run\",\"Ausführen\"", "Stop , Anhalten", "", "no comma", "\"Pause\",\"Pause, kurz\""]);
        File.WriteAllLines(Path.Combine(dir, "english.csv"), ["\"Run\",\"Run\""]);
        var lm = new LanguageManager();

        // Language names are the CSV file names without the extension.
        Assert.Equal(["deutsch", "english"], lm.GetAvailableLanguages(dir));
        lm.Load(Path.Combine(dir, "deutsch.csv"));
        Assert.Equal("deutsch", lm.CurrentLanguage);
        // Lookup ignores case ("RUN" finds "Run"), trims the unquoted pair, keeps the comma inside
        // the quoted value, and returns the key itself when there is no entry.
        Assert.Equal(["Ausführen", "Anhalten", "Pause, kurz", "Missing"], new[] { "RUN", "Stop", "Pause", "Missing" }.Select(k => lm[k]));
        lm.Load(Path.Combine(dir, "english.csv"));
        // Loading another pack replaces the table, so Stop now comes back as its own key.
        Assert.Equal(["Run", "Stop"], new[] { "Run", "Stop" }.Select(k => lm[k]));
        Assert.Empty(lm.GetAvailableLanguages(tmp.Sub("none")));
    }

    /// <summary>
    /// Spaces and '/' become '_', parts are joined with '_', and the counter is padded to five
    /// digits. A part is left out when its flag is false or it is blank, so a " " prefix with empty
    /// title and type gives just 00007.csv.
    /// </summary>
    [Theory]
    [InlineData("Run A", "T 1", true, "IV", true, ".png", "Run_A_T_1_IV_00007.png")]
    [InlineData("Run A", "T 1", false, "IV", true, ".csv", "Run_A_IV_00007.csv")]
    [InlineData("a/b", "", true, "IV", false, ".csv", "a_b_00007.csv")]
    [InlineData(" ", "", true, "", true, ".csv", "00007.csv")]
    public void ExportFilenameJoinsTheChosenParts(string prefix, string title, bool withTitle, string type, bool withType, string ext, string expected)
        => Assert.Equal(expected, ExportFilenameBuilder.Build(prefix, title, withTitle, type, withType, 7, ext));

    [Fact]
    public void CsvExportIsNamedAndItsRowsStampedWithTheTitle()
    {
        using var tmp = new TempDir();
        // BuildFilename with the title but not the type gives run_Ic_00042.csv.
        var path = tmp.Sub(CsvExportHelper.BuildFilename("run", "Ic", "IV", 42, includeGraphTitle: true, includeGraphType: false));
        File.WriteAllLines(path, ["Time,GraphTitle,Ic", "0,old,1", "1,,2", "x"]);
        var plain = tmp.Sub("plain.csv");
        File.WriteAllLines(plain, ["Time,Ic", "0,1"]);

        // BuildCsvTitleName gives "Lab Param 00042".
        var title = GraphTitleHelper.BuildCsvTitleName("Lab", "Param", 42);
        GraphTitleHelper.WriteTitleToCsvFile(path, title);
        GraphTitleHelper.WriteTitleToCsvFile(plain, title);

        Assert.Equal(tmp.Sub("run_Ic_00042.csv"), path);
        // Each data row gets the title in the GraphTitle column, whether the old cell was filled
        // or empty; the short "x" row is left alone.
        Assert.Equal(["Time,GraphTitle,Ic", "0,Lab Param 00042,1", "1,Lab Param 00042,2", "x"], File.ReadAllLines(path));
        // A file with no GraphTitle column is left unchanged.
        Assert.Equal(["Time,Ic", "0,1"], File.ReadAllLines(plain));
    }

    [Fact]
    public void CsvTitleStampKeepsQuotedCellsAndQuotesACommaInTheTitle()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("run.csv");
        File.WriteAllLines(path, ["Time,Note,GraphTitle,Ic", "0,\"pin 1, pin 2\",old,1"]);

        GraphTitleHelper.WriteTitleToCsvFile(path, "Lab, bench 2");

        // The quoted "pin 1, pin 2" counts as one cell, so the title lands in the GraphTitle
        // column; because the title holds a comma, it is written in quotes.
        Assert.Equal(["Time,Note,GraphTitle,Ic", "0,\"pin 1, pin 2\",\"Lab, bench 2\",1"], File.ReadAllLines(path));
    }
}
