// Plan authoring through the app's own views under Avalonia.Headless: every shape and size the
// Create-Component form offers gives a component with that many pins; the PCB Navigator shows
// the board and follows the selection; the test point tree selects pins and components both
// ways; the mini scopes show the selected pin's component with its goldens; Mark No Test after a
// component click marks the pin the board shows as selected.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WELVALIX.App.Controls;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.Core.UI.Welvalix;
using WELVALIX.Instrument.TestPlan;
using TempDir = WELVALIX.Tests.Core.TempDir;
using WELVALIX.Tests.Instrument;

namespace WELVALIX.Tests.Authoring;

/// <summary>
/// Each test makes a fresh id from a GUID, because the plan and selection stores are process-wide
/// singletons keyed by id, and sets the plan back to null at the end so no state leaks into other
/// tests.
/// </summary>
public sealed class AuthoringViewTests
{
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Shows the control in a window so it subscribes to the stores, and runs posted work.</summary>
    private static Window Show(Control content)
    {
        var window = new Window { Content = content, Width = 800, Height = 600 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// Single throws when the name is missing or appears twice in the logical tree, so a renamed
    /// control fails the test at once.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);

    [AvaloniaFact]
    public void Every_shape_and_size_the_form_offers_makes_a_component_of_that_many_pins()
    {
        var id = "author-" + Guid.NewGuid().ToString("N");
        var plan = new WelvalixPlanFile();
        WelvalixPlanStore.Instance.Set(id, plan, "");
        var form = new WelvalixEditTestpointsView();
        var requests = new List<WelvalixCreateComponentRequest>();
        form.CreateRequested += requests.Add;
        var (size, firstSide, rows, cols) = (Find<ComboBox>(form, "SizeBox"), Find<ComboBox>(form, "FirstSideBox"),
            Find<ComboBox>(form, "RowsBox"), Find<ComboBox>(form, "ColsBox"));
        var create = Find<Button>(form, "CreateBtn");

        // Connectors are created at four row and column index pairs (0 or 15 rows, 0 or 94
        // columns). Every other shape gets one create per size index, at least one even when the
        // size box is empty. IcRect is tried with both the first and the last first-side entry,
        // while -1 leaves the first-side box untouched.
        foreach (var shape in Find<WrapPanel>(form, "ShapeButtons").Children.OfType<Button>())
        {
            Click(shape);
            var kind = (WelvalixComponentShape)shape.Tag!;
            if (kind == WelvalixComponentShape.Connector)
                foreach (var (r, c) in new[] { (0, 0), (0, 94), (15, 0), (15, 94) })
                {
                    (rows.SelectedIndex, cols.SelectedIndex) = (r, c);
                    Click(create);
                }
            else
                for (int i = 0; i < Math.Max(1, size.ItemCount); i++)
                {
                    size.SelectedIndex = i;
                    foreach (var side in kind == WelvalixComponentShape.IcRect ? new[] { 0, firstSide.ItemCount - 1 } : new[] { -1 })
                    {
                        if (side >= 0) firstSide.SelectedIndex = side;
                        Click(create);
                    }
                }
        }

        // Assert.Equal compares sequences in order and Distinct keeps first occurrences, so the
        // shape buttons must produce every enum value, in enum order.
        Assert.Equal(Enum.GetValues<WelvalixComponentShape>(), requests.Select(r => r.Shape).Distinct());
        foreach (var request in requests)
        {
            var clicks = new List<(double, double)>();
            var wizard = new WelvalixCreateWizardState();
            wizard.Start(request);
            // The wizard is fed one click per anchor at x = 10 times the next anchor pin, y = 5,
            // until it completes. A freeform shape is stopped after three clicks, which is why
            // ConnectorFree expects pins 1 to 3.
            while (!wizard.IsComplete && !(wizard.IsFreeform && clicks.Count == 3))
            {
                clicks.Add((10.0 * wizard.NextAnchorPin, 5));
                wizard.RecordClick(0, 0);
            }
            PlanEditorTests.Place(id, request, clicks);

            // The component just placed is taken to be the last one in the plan, and its pin
            // numbers must run from 1 without gaps.
            var pins = plan.Pins.Where(p => p.ComponentUid == plan.Components[^1].Uid).Select(p => p.PinNumber);
            int expected = request.Shape == WelvalixComponentShape.ConnectorFree ? 3 : request.PinCount;
            Assert.Equal(Enumerable.Range(1, expected), pins);
        }
        WelvalixPlanStore.Instance.Set(id, null, "");
    }

    [AvaloniaFact]
    public void Navigator_shows_the_board_and_follows_the_selected_pin_and_component()
    {
        var id = "author-" + Guid.NewGuid().ToString("N");
        using var dir = new TempDir();
        Directory.CreateDirectory(dir.Sub("images"));
        // The bitmap goes into an images folder next to the plan path handed to the store, and the
        // plan names it only by file name.
        File.WriteAllBytes(dir.Sub("images", "board.png"), Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        var plan = Plans.Sample();
        plan.Images.Add(new() { Id = "IMG01", Path = "board.png" });
        plan.ActiveImageId = "IMG01";
        WelvalixPlanStore.Instance.Set(id, plan, dir.Sub("board.ept"));
        var navigator = new WelvalixPcbNavigatorPill(id);
        var window = Show(navigator);
        var board = Assert.IsType<WelvalixPcbView>(navigator.Content);

        // With pin C selected, the board shows the bitmap and selects both pin C and its component
        // U1 from the sample plan.
        WelvalixPinSelectionStore.Instance.Set(id, "C");
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(Find<Image>(board, "PcbBitmapImage").Source);
        Assert.Equal(("C", "U1"), (board.SelectedPinUid, board.SelectedComponentKey));

        // A later component selection replaces the component key the pin selection gave.
        WelvalixComponentSelectionStore.Instance.Set(id, "R1");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("R1", board.SelectedComponentKey);
        window.Close();
        WelvalixPlanStore.Instance.Set(id, null, "");
    }

    [AvaloniaFact]
    public void Test_point_tree_selects_pins_into_the_store_and_shows_the_stored_component()
    {
        var id = "author-" + Guid.NewGuid().ToString("N");
        WelvalixPlanStore.Instance.Set(id, Plans.Sample(), "");
        var pill = new WelvalixTestTreePill(id);
        var window = Show(pill);
        var tree = pill.GetLogicalDescendants().OfType<WelvalixTestTreeView>().Single();
        var rows = Find<TreeView>(tree, "TestPointTree");

        // Selecting a tree row writes its pin to the store at once, with no dispatcher run.
        rows.SelectedItem = tree.PinRow("B");
        Assert.Equal("B", WelvalixPinSelectionStore.Instance.Get(id));

        // A stored component selection reaches the tree only after posted work runs; the tree then
        // selects that component's header and expands it.
        WelvalixComponentSelectionStore.Instance.Set(id, "U1");
        Dispatcher.UIThread.RunJobs();
        var header = Assert.IsType<TreeViewItem>(rows.SelectedItem);
        Assert.Equal(new WelvalixTestTreeView.ComponentTag("U1"), header.Tag);
        Assert.True(tree.IsComponentExpanded("U1"));
        window.Close();
        WelvalixPlanStore.Instance.Set(id, null, "");
    }

    [AvaloniaFact]
    public void Mini_scopes_show_the_pins_of_the_selected_pins_component_with_their_goldens()
    {
        var id = "author-" + Guid.NewGuid().ToString("N");
        var plan = Plans.Sample();
        // Only the second pin loses its golden, so the second scope must show no trace while the
        // first shows one.
        plan.Pins[1].GoldenSignature = null;
        WelvalixPlanStore.Instance.Set(id, plan, "");
        WelvalixPinSelectionStore.Instance.Set(id, "A");
        var pill = new WelvalixMiniScopesPill(id);
        var window = Show(pill);
        var scopes = pill.GetLogicalDescendants().OfType<WelvalixMiniScopesView>().Single();

        // The mode read here is the preference store's value when this test runs, and it must be
        // Dynamic.
        Assert.Equal(WelvalixMiniScopeMode.Dynamic, WelvalixMiniScopePrefStore.Instance.Mode);
        Assert.Equal(2, scopes.ScopeCount);
        Assert.Equal(1, scopes.Scopes[0].GetTraces().Count);
        Assert.Empty(scopes.Scopes[1].GetTraces());
        window.Close();
        // The pin selection is cleared as well, since this test is the only one here that leaves
        // it set.
        WelvalixPinSelectionStore.Instance.Set(id, "");
        WelvalixPlanStore.Instance.Set(id, null, "");
    }

    [AvaloniaFact]
    public void Mark_no_test_after_a_component_click_marks_the_first_pin_the_board_shows()
    {
        var id = "author-" + Guid.NewGuid().ToString("N");
        var plan = Plans.Sample();
        WelvalixPlanStore.Instance.Set(id, plan, "");
        var pill = new WelvalixPcbImagePill(id);
        var window = Show(pill);
        var mark = pill.GetLogicalDescendants().OfType<WelvalixPillButton>().Single(b => b.Label == "Mark as No Test");

        // Only a component is selected; the board picks the pin, and exactly pin A must end up
        // marked.
        WelvalixComponentSelectionStore.Instance.Set(id, "R1");
        Dispatcher.UIThread.RunJobs();
        Click(mark.GetLogicalDescendants().OfType<Button>().Single());
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(new[] { "A" }, plan.Pins.Where(p => p.NoTest).Select(p => p.Uid));
        // The same button flips its label once its pin is marked.
        Assert.Equal("Un-mark No Test", mark.Label);
        window.Close();
        WelvalixPlanStore.Instance.Set(id, null, "");
    }
}
