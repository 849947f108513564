// Basic mode without the instrument: the Basic pill switches the main window's
// section grid to the five Basic sections, shows Compare and Auto Freeze, and the reference gallery
// holds a card per reference signature; the Recent Compares strip pages through saved snapshots
// (first / previous / next / last) and a click recalls one onto the scope, a second click clears it;
// the scope draws just the traces the Basic hold store holds.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WELVALIX.App.Controls;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Reference;
using WELVALIX.Tests.Instrument;
using WELVALIX.Tests.Settings;

namespace WELVALIX.Tests.Basic;

/// <summary>
/// Tests in one xUnit collection run one after another, which these tests need because they use
/// singleton stores keyed by the same instrument id.
/// </summary>
[Collection(TempRootCollection.Collection)]
public sealed class BasicViewTests
{
    const string Id = WelvalixSession.InstrumentId;

    static void Click(Window w, Control c)
    {
        // Layout is updated first so Bounds are current; the centre of the control is then
        // translated into window coordinates for the mouse.
        w.UpdateLayout();
        var at = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(at, MouseButton.Left);
        w.MouseUp(at, MouseButton.Left);
        // Running the dispatcher's queued jobs lets the click's handlers finish before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Basic_pill_shows_the_basic_sections_its_pills_and_a_card_per_reference_signature()
    {
        using var root = new TempRoot();
        var main = root.OpenMainWindow();
        try
        {
            var strip = TempRoot.View(main).FindControl<StackPanel>("ActionStripHost")!.Children;
            // Before Basic mode is chosen, the Compare pill is hidden.
            Assert.False(strip.OfType<WelvalixComparePill>().Single().IsVisible);

            Click(main, strip.OfType<WelvalixBasicModePill>().Single());

            var grid = main.GetLogicalDescendants().OfType<WelvalixSectionGrid>().Single();
            string[] sections = ["VI Scope", "Signature Generator", "Component Parameters", "Recent Compares", "Reference Signatures",
                "PCB Image", "PCB Navigator", "Test Points", "Failed Tests", "Mini Scopes", "New Test Points", "Edit Test Points"];
            // Text is filtered to the known section titles, so other labels don't matter; only the
            // first five titles may appear, in this order, with repeats removed.
            Assert.Equal(sections[..5], grid.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text!).Where(sections.Contains).Distinct());
            Assert.True(strip.OfType<WelvalixComparePill>().Single().IsVisible);
            Assert.True(strip.OfType<WelvalixAutoFreezePill>().Single().IsVisible);

            // Each card's first TextBlock is read as its title, and the cards must follow the
            // order of WelvalixReferenceSignatures.All.
            var cards = grid.GetLogicalDescendants().OfType<WelvalixBasicExamplesView>().Single()
                .GetLogicalDescendants().OfType<WrapPanel>().Single().Children;
            Assert.Equal(WelvalixReferenceSignatures.All.Select(s => s.Name),
                cards.Select(c => c.GetLogicalDescendants().OfType<TextBlock>().First().Text));
        }
        finally
        {
            main.Close();
            // The workspace mode store is cleared so Basic mode does not carry into the next test.
            WelvalixWorkspaceModeStore.Instance.Clear();
        }
    }

    [AvaloniaFact]
    public void Recent_compares_page_through_the_snapshots_and_a_click_recalls_one_onto_the_scope()
    {
        var png = File.ReadAllBytes(Path.Combine(WELVALIX.Tests.Core.RepoRoot.Find(), "graphics", "edit.png"));
        using var root = new TempRoot();
        var t0 = new DateTime(2026, 1, 1, 1, 0, 0, DateTimeKind.Utc);
        // Five snapshots are saved one hour apart, so saved[0], the newest, is t0 plus four hours.
        for (int k = 0; k < 5; k++) WelvalixCompareLog.Save(png, t0.AddHours(k));
        var saved = WelvalixCompareLog.List();                 // newest first

        var scope = new WelvalixScopeView();
        var history = new WelvalixCompareHistoryView { Height = 150 };
        Grid.SetRow(history, 1);
        var w = new Window { Width = 400, Height = 500, Content = new Grid { RowDefinitions = new("*,150"), Children = { scope, history } } };
        w.Show();
        Dispatcher.UIThread.RunJobs();
        var buttons = history.GetLogicalDescendants().OfType<Button>().ToList();   // ◀ ◀◀ ▶ ▶▶
        // The caption matches the card text: the local date and the local time on two lines.
        string Caption(int i) => $"{WelvalixTimezoneStore.Instance.ToLocal(saved[i].Utc):yyyy-MM-dd}\n{WelvalixTimezoneStore.Instance.ToLocal(saved[i].Utc):HH:mm:ss}";
        void Shows(params int[] entries)
        {
            w.UpdateLayout();
            Assert.Equal(entries.Select(Caption), history.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        }
        void Page(int button)
        {
            // The Click event is raised directly rather than through the mouse.
            buttons[button].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
        }

        Shows(1, 0);                                           // two cards fit; oldest of the page on the left
        // Index 0 (◀) steps one page older, to entries 3 and 2.
        Page(0); Shows(3, 2);
        // Index 1 (◀◀) jumps to the oldest page; with five entries it shows 4 and 3, a full page,
        // rather than 4 alone.
        Page(1); Shows(4, 3);
        // Index 2 (▶) steps one page newer from there, to 2 and 1, so paging moves by two from the
        // page shown.
        Page(2); Shows(2, 1);
        // Index 3 (▶▶) returns to the newest page.
        Page(3); Shows(1, 0);

        var recalled = scope.FindControl<Image>("RecalledCompareImage")!;
        // Clickable cards are the Borders with a cursor set; the last is the right-hand card,
        // entry 0.
        Click(w, history.GetLogicalDescendants().OfType<Border>().Where(b => b.Cursor != null).Last());
        Assert.Equal(saved[0].Path, WelvalixRecalledCompareStore.Instance.Path);
        Assert.True(recalled.IsVisible);
        // Clicking the same card again clears the recall and hides the image.
        Click(w, history.GetLogicalDescendants().OfType<Border>().Where(b => b.Cursor != null).Last());
        Assert.Null(WelvalixRecalledCompareStore.Instance.Path);
        Assert.False(recalled.IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public void Scope_draws_only_the_traces_the_hold_store_holds()
    {
        using var root = new TempRoot();
        using var session = new WelvalixSession(WelvalixVariantTag.WELVALIX100, settingsDir: root.Path);
        var pill = new WelvalixViScopePill(Id, session);
        var w = new Window { Content = pill };
        w.Show();
        var plot = pill.GetLogicalDescendants().OfType<WelvalixPlot>().Single();
        var hold = WelvalixBasicHoldStore.Instance;
        var (golden, test) = (Curves.Resistor(), Curves.Short());
        try
        {
            // A reference alone draws one trace.
            hold.SetReference(Id, golden.V, golden.I);
            Dispatcher.UIThread.RunJobs();
            Assert.Single(plot.GetTraces());

            // Auto Freeze switched on mid-compare: the golden goes and a frozen frame lands before the scope refreshes.
            hold.Clear(Id);
            hold.SetTest(Id, test.V, test.I);
            Dispatcher.UIThread.RunJobs();
            // The single trace drawn has the test curve's peak current, so the cleared golden is
            // no longer drawn.
            Assert.Equal(test.I.Max(), Assert.Single(plot.GetTraces()).Y.Max());
        }
        finally
        {
            w.Close();
            // The hold store is a singleton keyed by Id, so it is cleared even when an assert
            // fails.
            hold.Clear(Id);
        }
    }
}
