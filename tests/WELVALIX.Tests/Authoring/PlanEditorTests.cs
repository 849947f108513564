// Plan authoring through the app's editor: a PCB image copied into the plan's
// images/ folder and referenced; components placed with the wizard state the PCB view drives (two
// pins from two clicks, a connector row by row, Escape drops the run); rename and delete; the
// sequence sort; clear golden, no-test and skip shorts; a golden captured in Capture mode saved to
// the .ept, and a capture started on a COMMON walks the other pins. Every edit is read back from
// the file the editor saved.
using WELVALIX.App.Views.Welvalix;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.TestPlan;
using TempDir = WELVALIX.Tests.Core.TempDir;
using WELVALIX.Tests.Instrument;

namespace WELVALIX.Tests.Authoring;

public sealed class PlanEditorTests : IDisposable
{
    /// <summary>
    /// Each test instance makes its own temp folder, and board.ept inside it is the file the editor
    /// saves to.
    /// </summary>
    private readonly TempDir _dir = new();
    /// <summary>
    /// Each test runs against the shared editor, plan store and selection store singletons under
    /// its own random instrument id, so state one test keys by its id does not leak into another;
    /// the N format gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _id = "author-" + Guid.NewGuid().ToString("N");
    private readonly WelvalixPlanEditor _editor = WelvalixPlanEditor.Instance;

    private string PlanPath => _dir.Sub("board.ept");

    public void Dispose()
    {
        // Dispose undoes what the test registered under its id: the editor's auto-repeat, then the
        // store's plan (set back to null with an empty path), then the temp folder.
        _editor.CancelAutoRepeat(_id);
        WelvalixPlanStore.Instance.Set(_id, null, "");
        _dir.Dispose();
    }

    /// <summary>Saves the plan as board.ept in the temp folder and opens it for this instrument.</summary>
    private WelvalixPlanFile Open(WelvalixPlanFile plan)
    {
        // The plan is written before it is registered, so the path the store holds names an
        // existing file that the editor can overwrite on each edit.
        WelvalixPlanJsonWriter.Save(plan, PlanPath);
        WelvalixPlanStore.Instance.Set(_id, plan, PlanPath);
        // The same object is returned, so a test can check the editor's in-memory changes on it as
        // well as in the saved file.
        return plan;
    }

    /// <summary>
    /// Loads the file fresh on each call, so assertions see what the editor last wrote rather than
    /// the in-memory plan.
    /// </summary>
    private WelvalixPlanFile Saved() => WelvalixPlanReader.Load(PlanPath)!;

    /// <summary>
    /// One wizard run as the PCB view makes it: the view's wizard state numbers each click and
    /// hands it to the editor, a free connector ends on Finish, and the completed run goes to the
    /// editor; Escape then drops the run the editor re-armed.
    /// </summary>
    internal static void Place(string id, WelvalixCreateComponentRequest request, IEnumerable<(double X, double Y)> clicks)
    {
        var editor = WelvalixPlanEditor.Instance;
        // The editor's run is started before the wizard state, so the first anchor already has an
        // active run to go into.
        editor.StartCreate(id, request);
        var wizard = new WelvalixCreateWizardState();
        wizard.Start(request);
        foreach (var (x, y) in clicks)
        {
            // The pin number is read before the click is recorded, so the editor is told the pin
            // that this click places.
            int pin = wizard.NextAnchorPin;
            wizard.RecordClick(x, y);
            editor.OnWizardAnchorPlaced(id, pin, x, y);
        }
        // Finish is called for every shape, and the assert then requires the wizard to report
        // complete.
        wizard.Finish();
        Assert.True(wizard.IsComplete);
        editor.OnWizardCompleted(id, request, wizard.Collected.ToList());
        // Asserting true checks that a run was still active to drop after completion; a dropped
        // run leaves nothing saved, as the Escape test shows.
        Assert.True(editor.CancelActiveCreate());
    }

    [Fact]
    public void Added_image_is_copied_beside_the_plan_and_selected_then_removed()
    {
        var plan = Open(new WelvalixPlanFile { PlanName = "Board" });
        var top = _dir.Sub("top.png");
        var bottom = _dir.Sub("bottom.png");
        File.WriteAllText(top, "top");
        File.WriteAllText(bottom, "bottom");

        // AddImage returns the new image's id, which may be null, hence the null-forgiving
        // operators below.
        var topId = _editor.AddImage(_id, top);
        var bottomId = _editor.AddImage(_id, bottom);
        _editor.SetActiveImage(_id, topId!);

        // The copy sits in an images folder beside board.ept and keeps the source file's content.
        Assert.Equal("top", File.ReadAllText(_dir.Sub("images", "top.png")));
        Assert.Equal(new[] { "top.png", "bottom.png" }, Saved().Images.Select(i => i.Path));
        Assert.Equal(topId, Saved().ActiveImageId);
        // The stored path is the bare file name; resolving it against the plan path lands in the
        // images folder, and the in-memory plan already names the active image.
        Assert.Equal(_dir.Sub("images", "top.png"), WelvalixPcbImagePath.Resolve(WelvalixActiveImage.Resolve(plan).Path, PlanPath));

        _editor.RemoveImage(_id, bottomId!);
        Assert.Equal(new[] { topId }, Saved().Images.Select(i => i.Id));
    }

    [Fact]
    public void Two_clicks_make_a_two_pin_component_on_the_board_and_select_its_first_pin()
    {
        var plan = Open(new WelvalixPlanFile { Images = { new() { Id = "IMG01", Path = "board.png" } }, ActiveImageId = "IMG01" });

        // The padded name checks trimming: the saved component is named "R1".
        Place(_id, new(WelvalixComponentShape.TwoPin, 2, " R1 ", "pull-up"), [(120, 130), (280, 131)]);

        var saved = Saved();
        var comp = Assert.Single(saved.Components);
        Assert.Equal(("R1", "pull-up"), (comp.Name, comp.Notes.Single().Text));
        // Each click becomes one pin in click order, so click 1 is pin 1 at (120, 130) and click 2
        // is pin 2 at (280, 131); coordinates are kept as clicked.
        Assert.Equal(new[] { (1, 120.0, 130.0, "R1, Pin 1"), (2, 280.0, 131.0, "R1, Pin 2") },
            saved.Pins.Select(p => (p.PinNumber, p.PixelX, p.PixelY, p.Label)));
        // Both pins take the active image's id and the new component's uid.
        Assert.All(saved.Pins, p => Assert.Equal(("IMG01", comp.Uid), (p.ImageRef, p.ComponentUid)));
        Assert.Equal(plan.Pins[0].Uid, WelvalixPinSelectionStore.Instance.Get(_id));
    }

    [Fact]
    public void A_connector_of_rows_by_columns_is_clicked_row_by_row_and_filled_in()
    {
        Open(new WelvalixPlanFile());

        // Four clicks give the two ends of each row: row 1 runs from (0, 0) to (90, 0) and row 2
        // from (0, 50) to (90, 50).
        Place(_id, new(WelvalixComponentShape.Connector, 20, "J1", "", Rows: 2, Cols: 10), [(0, 0), (90, 0), (0, 50), (90, 50)]);

        var pins = Saved().Pins.ToDictionary(p => p.PinNumber);
        Assert.Equal(20, pins.Count);
        // Pins between the ends are spread evenly: pin 5 is the fifth of ten across 90 px, so x =
        // 4 × 90 / 9 = 40.
        Assert.Equal((40.0, 0.0), (pins[5].PixelX, pins[5].PixelY));
        // Numbering runs along row 1 and then row 2, so pin 11 is row 2's first end and pin 20 its
        // last.
        Assert.Equal((0.0, 50.0), (pins[11].PixelX, pins[11].PixelY));
        Assert.Equal((90.0, 50.0), (pins[20].PixelX, pins[20].PixelY));
    }

    [Fact]
    public void Escape_during_a_run_drops_the_component_and_its_placed_pins_unsaved()
    {
        var plan = Open(new WelvalixPlanFile());
        var request = new WelvalixCreateComponentRequest(WelvalixComponentShape.DIP, 8, "U1", "");

        _editor.StartCreate(_id, request);
        _editor.OnWizardAnchorPlaced(_id, 1, 10, 10);
        // The placed anchor is added to the in-memory plan at once, before the run completes.
        Assert.Single(plan.Pins);

        Assert.True(_editor.CancelActiveCreate());
        Assert.Empty(plan.Components);
        Assert.Empty(plan.Pins);
        // A second cancel finds no active run and returns false.
        Assert.False(_editor.CancelActiveCreate());
        // Nothing from the dropped run reached the file.
        Assert.Empty(Saved().Components);
    }

    [Fact]
    public void Rename_relabels_the_pins_and_delete_takes_the_pins_and_their_sequence_entries()
    {
        Open(Plans.Sample());

        // Rename takes the old name, the new name and a note, and the saved component ends with
        // that note as its single note.
        _editor.Rename(_id, "U1", "U7", "regulator");
        _editor.Delete(_id, "R1");

        var saved = Saved();
        var u7 = Assert.Single(saved.Components);
        Assert.Equal(("U7", "regulator"), (u7.Name, u7.Notes.Single().Text));
        Assert.Equal("U7, Pin 1", Assert.Single(saved.Pins).Label);
        // The delete leaves only the sequence entry with uid C.
        Assert.Equal(new[] { "C" }, saved.Sequence.Select(s => s.Uid));
    }

    [Fact]
    public void Sort_puts_the_top_component_first_in_pins_and_sequence()
    {
        Open(new WelvalixPlanFile
        {
            Pins =
            {
                new() { Uid = "low1", ComponentUid = "LOW", PinNumber = 1, PixelX = 10, PixelY = 90 },
                new() { Uid = "low2", ComponentUid = "LOW", PinNumber = 2, PixelX = 50, PixelY = 90 },
                new() { Uid = "top1", ComponentUid = "TOP", PinNumber = 1, PixelX = 80, PixelY = 10 },
                new() { Uid = "top2", ComponentUid = "TOP", PinNumber = 2, PixelX = 90, PixelY = 10 },
            },
        });

        // TOP's pins lie at y = 10 and LOW's at y = 90, so sorting top to bottom puts TOP first
        // even though LOW's pins come first in the list.
        _editor.SortSequence(_id, 100, 100, 0.1, WelvalixSequencePrimaryDirection.TopToBottom);

        var saved = Saved();
        Assert.Equal(new[] { "top1", "top2", "low1", "low2" }, saved.Pins.Select(p => p.Uid));
        // Sequence entries are ordered by their Sequence number before comparing, so this checks
        // the numbers given, not the list order.
        Assert.Equal(new[] { "top1", "top2", "low1", "low2" }, saved.Sequence.OrderBy(s => s.Sequence).Select(s => s.Uid));
    }

    [Fact]
    public void Clear_golden_no_test_and_skip_shorts_change_the_pins_in_the_file()
    {
        var plan = Plans.Sample();
        // Giving the third pin a short as its golden leaves the short scan a pin to flag.
        plan.Pins[2].GoldenSignature = Plans.Golden(Curves.Short());
        Open(plan);

        _editor.ClearGolden(_id, "A");
        Assert.True(_editor.ToggleNoTest(_id, "B"));
        var scan = _editor.ScanForShorts(_id, thresholdOhms: 10);

        Assert.Equal(new WelvalixShortScanResult(2, 1), scan);
        var pins = Saved().Pins.ToDictionary(p => p.Uid);
        Assert.Null(pins["A"].GoldenSignature);
        // Clearing a golden also resets the pin's status to Untested.
        Assert.Equal(WelvalixPlanPinStatus.Untested, pins["A"].Status);
        Assert.True(pins["B"].NoTest);
        // C, which holds the short golden, is the pin marked SkipShort; B, now set to no-test, is
        // left unmarked.
        Assert.True(pins["C"].SkipShort);
        Assert.False(pins["B"].SkipShort);
    }

    [Fact]
    public void Capture_mode_saves_the_golden_of_the_probed_pin_to_the_plan_file()
    {
        var plan = Plans.Sample();
        plan.Pins.ForEach(p => p.GoldenSignature = null);
        Open(plan);
        // The selected pin is the one the capture writes its golden to.
        WelvalixPinSelectionStore.Instance.Set(_id, "B");
        var coordinator = new WelvalixAutoTestCoordinator(_id,
            () => (3, 1.5, 0, 0, 0.5, false, 0.15, false, 99.8, 98.5, 8));
        var resistor = Curves.Resistor();

        coordinator.StartCapture();
        // An open-circuit frame comes first, as when the probe is lifted, followed by three stable
        // frames with a rising StableCount.
        var open = Curves.Frame(Curves.Open());
        open.Activity = "OpenCircuit";
        coordinator.OnMeasurement(open);
        for (int n = 1; n <= 3; n++)
        {
            var frame = Curves.Frame(resistor);
            (frame.Activity, frame.StableCount) = ("Stable", n);
            coordinator.OnMeasurement(frame);
        }
        coordinator.Stop();

        var golden = Saved().Pins.Single(p => p.Uid == "B").GoldenSignature;
        Assert.NotNull(golden);
        // The golden's voltages equal the resistor curve's, so the stable frames' trace is what
        // was stored.
        Assert.Equal(resistor.V, golden!.V);
        // Only B changed.
        Assert.All(Saved().Pins.Where(p => p.Uid != "B"), p => Assert.Null(p.GoldenSignature));
    }

    [Fact]
    public void Capture_started_with_a_common_selected_captures_every_other_pin_in_order()
    {
        var plan = Plans.Sample();
        plan.Pins.ForEach(p => p.GoldenSignature = null);
        Open(plan);
        // Placing a Common with one click selects its new pin, as the next line checks, so the
        // capture starts from a COMMON.
        Place(_id, new(WelvalixComponentShape.Common, 1, "", ""), [(50, 50)]);
        Assert.Equal(WelvalixPlanPinKind.Common, plan.Pins.Single(p => p.Uid == WelvalixPinSelectionStore.Instance.Get(_id)).Kind);
        var coordinator = new WelvalixAutoTestCoordinator(_id,
            () => (3, 1.5, 0, 0, 0.5, false, 0.15, false, 99.8, 98.5, 8));

        coordinator.StartCapture();
        foreach (var uid in new[] { "A", "B", "C" })
        {
            // The cursor is expected to have moved on by each pin's first frame: A, then B, then
            // C.
            Assert.Equal(uid, coordinator.CursorPinUid);
            // Each pin sees the probe land, settle through three stable counts and lift again.
            foreach (var (activity, n) in new[] { ("OpenCircuit", 0), ("Stable", 1), ("Stable", 2), ("Stable", 3), ("OpenCircuit", 0) })
            {
                var frame = Curves.Frame(n > 0 ? Curves.Resistor() : Curves.Open());
                (frame.Activity, frame.StableCount) = (activity, n);
                coordinator.OnMeasurement(frame);
            }
        }

        // Every non-common pin ends with a golden and the common has none.
        Assert.All(Saved().Pins, p => Assert.Equal(p.Kind != WelvalixPlanPinKind.Common, p.GoldenSignature != null));
    }
}
