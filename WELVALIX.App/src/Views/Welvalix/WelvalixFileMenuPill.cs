/*
 * Builds a toolbar button that, when clicked, opens a flyout stacking four file pills. Each pill
 * is given the same instrument id, so all four act for one device. The flyout is built once in the
 * constructor and reused on every click.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>The always-available File pill for every WELVALIX mode: it drops a
    /// flyout with the four pill controls — Open .uut, New .uut, Open .ept, New
    /// .ept — so file actions stay reachable in any workspace.</summary>
    public sealed class WelvalixFileMenuPill : UserControl
    {
        private readonly Flyout _flyout;

        public WelvalixFileMenuPill(string instrumentId)
        {
            var btn = new WelvalixModeButton("📁", "File",
                "Open or create a test plan (.ept) or a per-board test (.uut). Click for the four options.",
                iconFile: "FileOpenCompact.png");

            var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4 };
            panel.Children.Add(new WelvalixOpenUutPill(instrumentId));
            panel.Children.Add(new WelvalixNewUutPill(instrumentId));
            panel.Children.Add(new WelvalixOpenTestPill(instrumentId));
            panel.Children.Add(new WelvalixNewTestPill(instrumentId));

            // The flyout is kept in a field so the same flyout, with its four pills, is shown at
            // the button each time; the added class lets styles target this flyout's presenter.
            _flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedLeft };
            _flyout.FlyoutPresenterClasses.Add("compactfilemenu");
            btn.Clicked += (_, _) => _flyout.ShowAt(btn);
            Content = btn;
        }
    }
}
