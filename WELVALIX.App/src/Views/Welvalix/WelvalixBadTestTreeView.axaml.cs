/*
 * Shows only the failed pins of a test plan as a two-level tree, with component groups over pin
 * rows, and raises PinClicked with a row's pin uid when that row is selected. SetPlan rebuilds the
 * whole tree on every call. Each pin's uid is stored in its row's Tag and read back by the
 * selection handler. RowLabels walks the same tree to return the pin row headers in display order.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

public partial class WelvalixBadTestTreeView : UserControl
{
    /// <summary>
    /// Raised with the Uid stored in the selected pin row's Tag.
    /// </summary>
    public event Action<string>? PinClicked;

    public WelvalixBadTestTreeView()
    {
        InitializeComponent();
        FailedTestTree.SelectionChanged += (_, _) =>
        {
            // Only pin rows set Tag to a string, so selecting a group header, or a row whose uid
            // is empty, raises nothing.
            if (FailedTestTree.SelectedItem is TreeViewItem item && item.Tag is string uid && !string.IsNullOrEmpty(uid))
                PinClicked?.Invoke(uid);
        };
    }

    /// <summary>
    /// Rebuild the tree from current plan + validation data.
    /// </summary>
    public void SetPlan(
        WelvalixPlanFile? plan, 
        IReadOnlyCollection<string>? orphanedPinUids = null, 
        IReadOnlyCollection<string>? amendedPinUids = null)
    {
        // Clearing first means a null plan leaves an empty tree rather than the previous plan's
        // rows.
        FailedTestTree.Items.Clear();
        if (plan is null) return;

        var redBrush = new SolidColorBrush(Color.Parse(WelvalixPinMarkerBuilder.ColourFor(WelvalixPlanPinStatus.Bad)));
        // Counts every pin, passed or failed, across all groups in display order, so a row's
        // number is its position in the whole plan and passing pins leave gaps: pins 1, 2, 3 with
        // only pin 2 failing show as "2.".
        int failCounter = 0;

        foreach (var group in WelvalixTestPointGrouping.Group(plan))
        {
            var failedPins = new List<(int NumberedIndex, WelvalixPlanPin Pin)>();
            foreach (var pin in group.Pins.OrderBy(p => p.PinNumber))
            {
                failCounter++;
                if (pin.Status == WelvalixPlanPinStatus.Bad)
                    failedPins.Add((failCounter, pin));
            }
            // Components with no failing pin get no node at all.
            if (failedPins.Count == 0) continue;

            var groupNode = new TreeViewItem
            {
                Header = $"{group.ComponentName} ({failedPins.Count} pins)",
                Foreground = redBrush,
                FontWeight = FontWeight.Bold,
                FontSize = 12,
                IsExpanded = true
            };

            foreach (var (numberedIndex, pin) in failedPins)
            {
                var displayLabel = string.IsNullOrEmpty(pin.Label) ? $"Pin {pin.PinNumber}" : pin.Label;
                // The suffix built from the orphaned and amended uid sets is appended directly
                // after the label text.
                var label = WelvalixPinMarkerBuilder.SuffixFor(pin.Uid, orphanedPinUids, amendedPinUids);
                groupNode.Items.Add(new TreeViewItem
                {
                    Header = $"{numberedIndex}. {displayLabel}{label}",
                    Foreground = redBrush,
                    FontSize = 11,
                    Tag = pin.Uid
                });
            }
            FailedTestTree.Items.Add(groupNode);
        }
    }

    /// <summary>
    /// Returns every failed row's visible header text, in display order.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> RowLabels()
    {
        // Runs lazily, so it reads the tree as it is when enumerated; group headers are skipped
        // and only pin row headers are yielded.
        foreach (var groupObj in FailedTestTree.Items)
        {
            if (groupObj is not TreeViewItem group) continue;
            foreach (var childObj in group.Items)
                if (childObj is TreeViewItem child && child.Header is string text) yield return text;
        }
    }
}
