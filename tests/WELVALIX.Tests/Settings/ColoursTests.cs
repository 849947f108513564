// The colours window filters the brush list, edits a brush by hex, saves the override to
// settings/colours.json, and the next start's store applies it to the brush registry; Reset and
// Reset All put the colour back and drop the override, also after a start that applied it. The
// store keeps a legacy key under its current name and skips a value it cannot parse.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.App.Theming;
using WELVALIX.App.Views;
using WELVALIX.Tests.Core;

namespace WELVALIX.Tests.Settings;

/// <summary>
/// The brush registry is shared by all tests, so each test saves the colours it touches and
/// restores them in finally.
/// </summary>
public sealed class ColoursTests
{
    private const string BrushKey = "colourRibbonBg";

    /// <summary>
    /// Each row's buttons carry the brush key as their Tag, so a button is found by both the key
    /// and its caption.
    /// </summary>
    private static Button RowButton(ColoursWindow win, string content)
        => win.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Tag, BrushKey) && Equals(b.Content, content));

    [AvaloniaFact]
    public void EditIsSavedAppliedAtTheNextStartAndReset()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("settings", "colours.json");
        var brush = WelvalixBrushRegistry.Find(BrushKey)!;
        var original = brush.Color;
        var win = new ColoursWindow(new ColourOverrideStore(path));
        try
        {
            win.Show();
            var search = win.FindControl<TextBox>("SearchBox")!;
            search.Text = "RIBBONBG";
            // The key-up is raised after setting the text, as a keystroke would raise it; the
            // upper-case query still matches colourRibbonBg, so the search ignores case.
            search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.G });
            var row = Assert.Single(win.FindControl<ItemsControl>("BrushList")!.ItemsSource!.Cast<ColoursWindow.BrushRow>());
            Assert.Equal(BrushKey, row.Key);

            // Setting the hex text recolours the brush at once and writes the override to the
            // file, with no separate save step.
            row.HexText = "#203860";
            Assert.Equal(Color.Parse("#203860"), brush.Color);
            Assert.Contains("\"colourRibbonBg\": \"#203860\"", File.ReadAllText(path));

            // This mimics a restart: the brush is put back to its theme colour, then a fresh store
            // reads the file and applies the override again.
            brush.Color = original;
            new ColourOverrideStore(path).ApplyTo(WelvalixBrushRegistry.Discover());
            Assert.Equal(Color.Parse("#203860"), brush.Color);

            // Pending dispatcher jobs are run first so the row's buttons are in the visual tree
            // before the Reset button is searched for.
            Dispatcher.UIThread.RunJobs();
            TempRoot.Click(RowButton(win, "Reset"));
            Assert.Equal(original, brush.Color);
            // Reset removes the key from the file; a fresh store reads an empty override set.
            Assert.Empty(new ColourOverrideStore(path).Overrides);

            // A new edit is made first so that Reset All has a saved override to remove.
            row.HexText = "#102010";
            TempRoot.Click(win.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Reset All to Defaults")));
            Assert.Equal(original, brush.Color);
            Assert.Empty(new ColourOverrideStore(path).Overrides);
        }
        finally
        {
            brush.Color = original;
            win.Close();
        }
    }

    [AvaloniaFact]
    public void ResetAfterAStartWithAnOverrideGoesBackToTheThemeColour()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("colours.json");
        // The override is on disk before any store exists, as a previous run would leave it.
        File.WriteAllText(path, "{ \"overrides\": { \"colourRibbonBg\": \"#405060\" } }");
        var brush = WelvalixBrushRegistry.Find(BrushKey)!;
        var original = brush.Color;
        var store = new ColourOverrideStore(path);
        // The override is applied before the window opens, so Reset must bring back the theme
        // colour saved earlier, not the colour shown at open.
        store.ApplyTo(WelvalixBrushRegistry.Discover());
        var win = new ColoursWindow(store);
        try
        {
            win.Show();
            Dispatcher.UIThread.RunJobs();
            TempRoot.Click(RowButton(win, "Reset"));
            Assert.Equal(original, brush.Color);
            Assert.Empty(new ColourOverrideStore(path).Overrides);
        }
        finally
        {
            brush.Color = original;
            win.Close();
        }
    }

    [AvaloniaFact]
    public void StoreMovesALegacyKeyAndSkipsAnUnreadableValue()
    {
        using var tmp = new TempDir();
        var path = tmp.Sub("colours.json");
        // EpicDarkBg is the legacy name of WelvalixDarkBg; the ribbon value cannot be parsed as a
        // colour.
        File.WriteAllText(path, "{ \"overrides\": { \"EpicDarkBg\": \"#112233\", \"colourRibbonBg\": \"not a colour\" } }");
        var darkBg = WelvalixBrushRegistry.Find("WelvalixDarkBg")!;
        var ribbon = WelvalixBrushRegistry.Find(BrushKey)!;
        var (dark0, ribbon0) = (darkBg.Color, ribbon.Color);
        try
        {
            var store = new ColourOverrideStore(path);
            store.ApplyTo(WelvalixBrushRegistry.Discover());

            Assert.Equal(Color.Parse("#112233"), darkBg.Color);
            // The unparsable value is skipped: the ribbon keeps its colour and loading does not
            // fail.
            Assert.Equal(ribbon0, ribbon.Color);
            // The legacy entry is kept only under its current name.
            Assert.False(store.Overrides.ContainsKey("EpicDarkBg"));
        }
        finally
        {
            (darkBg.Color, ribbon.Color) = (dark0, ribbon0);
        }
    }
}
