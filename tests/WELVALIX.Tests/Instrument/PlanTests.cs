// Test plans on disk: the .ept JSON save/load round trip, a legacy EPT text plan read
// through WelvalixPlanReader, and the files the plan reader refuses.
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.Tests.Instrument;

/// <summary>A temporary folder, removed with its contents on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("welvalix-inst-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Small plans for the plan, UUT and auto-test tests.</summary>
internal static class Plans
{
    public static WelvalixPlanSignature Golden((double[] V, double[] I) c) =>
        new() { V = c.V, I = c.I, TestVoltageV = 5, ResistanceOhms = 1000, FrequencyHz = 100, CapturedAt = "t", CapturedBy = "op" };

    public static WelvalixPlanPin Pin(string uid, string comp, int number, WelvalixPlanSignature? golden = null) =>
        new() { Uid = uid, ComponentUid = comp, PinNumber = number, Label = uid, PixelX = 10 * number, PixelY = 20, GoldenSignature = golden };

    /// <summary>Pins A, B (R1 pins 1, 2) and C (U1 pin 1), each with the 1 kΩ golden, in normalised order.</summary>
    public static WelvalixPlanFile Sample()
    {
        var plan = new WelvalixPlanFile
        {
            PlanId = "PLAN0001", PlanName = "Board",
            Components = { new() { Uid = "R1", Name = "R1" }, new() { Uid = "U1", Name = "U1" } },
            Pins = { Pin("A", "R1", 1, Golden(Curves.Resistor())), Pin("B", "R1", 2, Golden(Curves.Resistor())), Pin("C", "U1", 1, Golden(Curves.Resistor())) },
            Sequence = { new() { Sequence = 1, Uid = "A" }, new() { Sequence = 2, Uid = "B" }, new() { Sequence = 3, Uid = "C" } },
        };
        plan.PcbImagePath = "images/board.png";
        return plan;
    }
}

public class PlanTests
{
    [Fact]
    public void Plan_saved_as_ept_json_loads_back_unchanged()
    {
        using var dir = new TempDir();
        var plan = Plans.Sample();
        var pin = plan.Pins[0];
        pin.GoldenSignature!.V[1] = 0.1 + 0.2;            // needs round-trip number formatting
        pin.History.Add(Plans.Golden(Curves.Short()));
        pin.Notes.Add(new WelvalixPlanNote { Text = "cold joint?" });
        (pin.StabilityCyclesOverride, pin.MatchThresholdPctOverride, pin.SkipShort) = (7, 2.5, true);
        (plan.Pins[1].NoTest, plan.Pins[1].Kind) = (true, WelvalixPlanPinKind.Common);
        (plan.Pins[2].Status, plan.Pins[2].LastMatchValue) = (WelvalixPlanPinStatus.Bad, 4.25);
        plan.Pins[2].Common = new WelvalixPlanProbe { PixelX = 1, Label = "GND" };
        var path = dir.File("board.ept");

        WelvalixPlanJsonWriter.Save(plan, path);
        WelvalixPlanJsonWriter.Save(plan, path);          // the second save replaces the first
        var back = WelvalixPlanReader.Load(path)!;

        Assert.Equal(WelvalixPlanJsonWriter.ToJsonString(plan), WelvalixPlanJsonWriter.ToJsonString(back));
        Assert.Equal(0.1 + 0.2, back.Pins[0].GoldenSignature!.V[1]);
        Assert.Equal((WelvalixPlanPinKind.Common, "images/board.png"), (back.Pins[1].Kind, back.PcbImagePath));
        Assert.True(WelvalixPlanReader.IsJsonFormat(path));
        Assert.False(File.Exists(path + ".tmp"));
    }

    /// <summary>One legacy row of 37 comma-separated cells from "column:value;..." (0 layer, 1 mV, 3 Ω, 5 Hz,
    /// 7 pin label, 8 status, 9 component, 10 pin number, 12 image, 16/17 X/Y, 29 no-test, 30 points, 31.. V/I pairs).</summary>
    private static string Row(string cells)
    {
        var c = new string[37];
        Array.Fill(c, "");
        foreach (var cell in cells.Split(';')) c[int.Parse(cell[..cell.IndexOf(':')])] = cell[(cell.IndexOf(':') + 1)..];
        return string.Join(",", c);
    }

    [Fact]
    public void Legacy_ept_text_plan_reads_into_components_pins_and_goldens()
    {
        using var dir = new TempDir();
        var path = dir.File("legacy.ept");
        File.WriteAllLines(path, new[]
        {
            Row(@"0:REF;12:boards\main.png;1:5000;3:1000;5:100;30:3;31:1;32:0.001;33:0;34:0;35:-1;36:-0.001"),
            Row("7:R1-2;8:Good;9:R1;10:2;16:120.5;17:40;1:2000;30:3;31:0.5;32:0;33:0;34:0.002;35:-0.5;36:0"),
            Row("7:R1-1;9:r1;10:1"),
            Row("7:A£B;8:No Test;9:U1;10:1;29:Yes"),
        });

        var plan = WelvalixPlanReader.Load(path)!;

        Assert.Equal(("legacy", "boards/main.png"), (plan.PlanName, plan.PcbImagePath));
        Assert.Equal(new[] { "R1", "U1" }, plan.Components.Select(c => c.Name));
        // Normalised: R1 pin 1 before pin 2, then U1, and the sequence follows.
        Assert.Equal(new[] { "R1-1", "R1-2", "A,B" }, plan.Pins.Select(p => p.Label));
        Assert.Equal(plan.Pins.Select(p => p.Uid), plan.Sequence.OrderBy(s => s.Sequence).Select(s => s.Uid));
        var (r1p1, r1p2, u1) = (plan.Pins[0], plan.Pins[1], plan.Pins[2]);
        Assert.Equal(r1p1.ComponentUid, r1p2.ComponentUid);
        // The first pin row without a signature takes the reference row's, with its settings.
        Assert.Equal(new[] { 1.0, 0, -1 }, r1p1.GoldenSignature!.V);
        Assert.Equal(new[] { 0.0, 0.002, 0 }, r1p2.GoldenSignature!.I);
        Assert.Equal((5.0, 2.0), (r1p1.GoldenSignature.TestVoltageV, r1p2.GoldenSignature.TestVoltageV));
        Assert.Equal((120.5, 40.0, WelvalixPlanPinStatus.Good), (r1p2.PixelX, r1p2.PixelY, r1p2.Status));
        Assert.Null(u1.GoldenSignature);
        Assert.Equal((WelvalixPlanPinStatus.NoTest, true), (u1.Status, u1.NoTest));
        Assert.False(WelvalixPlanReader.IsJsonFormat(path));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  \n ")]
    [InlineData("{ \"planName\": ")]
    [InlineData("{ \"serial\": \"S001\", \"plan\": {} }")]         // a .uut
    public void Plan_reader_refuses_missing_empty_broken_and_uut_files(string? content)
    {
        using var dir = new TempDir();
        if (content != null) File.WriteAllText(dir.File("x.ept"), content);

        Assert.Null(WelvalixPlanReader.Load(dir.File("x.ept")));
    }
}
