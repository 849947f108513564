// Help in the top-right toolbar opens the dock at the section of the current help context,
// follows context changes and closes with Escape; the manual holds a section for every anchor the
// app pushes (section anchors and workspace modes).
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using WELVALIX.App.Controls;
using WELVALIX.App.Views;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.Tests.Core;

namespace WELVALIX.Tests.Settings;

/// <summary>
/// Sharing the TempRoot collection makes xUnit run these tests one after another with the other
/// main-window tests, never in parallel.
/// </summary>
[Collection(TempRootCollection.Collection)]
public sealed class HelpTests
{
    /// <summary>
    /// Rendered markdown can put its words in Run inlines as well as in Text, so both are gathered
    /// from every TextBlock and joined with spaces.
    /// </summary>
    private static string Text(Panel panel) => string.Join(" ", panel.GetLogicalDescendants().OfType<TextBlock>()
        .Select(t => t.Text + string.Concat(t.Inlines?.OfType<Run>().Select(r => r.Text) ?? [])));

    [AvaloniaFact]
    public void HelpOpensAtTheContextFollowsItAndClosesWithEscape()
    {
        using var root = new TempRoot();
        var main = root.OpenMainWindow();
        var view = TempRoot.View(main);
        try
        {
            // The context is pushed before Help is clicked, so the dock must open at that section;
            // the second top-right button is Help.
            WelvalixHelpContextStore.Instance.Push(WelvalixHelpAnchors.PcbImage);
            Dispatcher.UIThread.RunJobs();
            TempRoot.Click(TempRoot.TopRight(main)[1]);
            Assert.True(view.HelpDock.IsVisible);
            Assert.Equal("Pcb Image", view.HelpTitle.Text);
            Assert.Contains("board photo", Text(view.HelpContent));

            // Pushing a new context while the dock is open switches the section without reopening
            // it.
            WelvalixHelpContextStore.Instance.Push(WelvalixHelpAnchors.RecentCompares);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Recent Compares", view.HelpTitle.Text);
            Assert.Contains("offset from UTC", Text(view.HelpContent));

            // Escape is raised on the main window, not on the dock, and still hides it.
            main.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            Assert.False(view.HelpDock.IsVisible);
        }
        finally
        {
            main.Close();
        }
    }

    [AvaloniaFact]
    public void ManualHasASectionForEveryAnchorTheAppPushes()
    {
        // This reads the real manual from the repository's help folder, so a heading renamed there
        // breaks the test.
        var help = Path.Combine(RepoRoot.Find(), "help");
        var panel = new WelvalixHelpPanel();
        panel.LoadMarkdown(Path.Combine(help, HelpResources.ManualFilename), help);

        // The anchors checked are every listed help anchor plus the anchor of each workspace mode.
        foreach (var anchor in WelvalixHelpAnchors.All.Concat(Enum.GetValues<WelvalixWorkspaceMode>().Select(WelvalixModeHelpAnchor.For)))
        {
            var section = new StackPanel();
            panel.RenderSectionInto(anchor, section);
            // A missing section renders the text "No help available", which is what this checks
            // for.
            Assert.DoesNotContain("No help available", Text(section));
        }
    }

    [AvaloniaFact]
    public void TableCellsKeepTheirColumnsAndIndentedLinesContinueTheirListItem()
    {
        using var dir = new TempDir();
        // The middle data cell is blank, and each list item has an indented continuation line.
        File.WriteAllLines(dir.Sub("page.md"), ["# Page", "| A | B | C |", "|---|---|---|", "| 1 |   | 3 |", "",
            "- first", "  continued", "1. one", "  more"]);
        var panel = new WelvalixHelpPanel();
        panel.LoadMarkdown(dir.Sub("page.md"), dir.Path);
        var section = new StackPanel();
        panel.RenderSectionInto("page", section);

        // The header is row 0, so the data row is 1; finding "3" in column 2 shows the blank cell
        // kept its column instead of collapsing.
        var cell = section.GetLogicalDescendants().OfType<Border>().Single(b => Grid.GetRow(b) == 1 && Grid.GetColumn(b) == 2);
        Assert.Equal("3", string.Concat(((TextBlock)cell.Child!).Inlines!.OfType<Run>().Select(r => r.Text)));
        // The continuation lines are joined to their item with one space, for both bullet and
        // numbered lists.
        Assert.Equal(["• first continued", "1. one more"], section.Children.OfType<StackPanel>().Select(Text));
    }
}
