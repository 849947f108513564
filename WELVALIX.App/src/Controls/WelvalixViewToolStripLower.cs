/*
 * The tool strip docked under a view: a row of small tool items on the ribbon background. The
 * items sit in one horizontal WrapPanel inside a ScrollViewer. With WrapLeftItems on, horizontal
 * scrolling is disabled, so the panel is measured at the strip's width and wraps onto more lines;
 * with it off, the panel gets unlimited width and stays one scrollable line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Controls;

/// <summary>
/// Lower tool strip of a view; callers add their buttons and labels to <see cref="LeftItems"/>.
/// </summary>
public sealed class WelvalixViewToolStripLower : UserControl
{
    private readonly WrapPanel _left;
    private readonly ScrollViewer _scroll;

    public WelvalixViewToolStripLower()
    {
        _left = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 3,
            LineSpacing = 3,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _scroll = new ScrollViewer
        {
            Content = _left,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Content = new Border
        {
            Background = PillPalette.Brush("colourRibbonBg"),
            Padding = new Thickness(4, 3),
            Child = _scroll,
        };
    }

    /// <summary>Items on the left of the strip, in order.</summary>
    public Avalonia.Controls.Controls LeftItems => _left.Children;

    /// <summary>True lets the left items wrap onto further lines when the strip is too narrow;
    /// false keeps them on one line that scrolls sideways.</summary>
    public bool WrapLeftItems
    {
        get => _scroll.HorizontalScrollBarVisibility == ScrollBarVisibility.Disabled;
        set => _scroll.HorizontalScrollBarVisibility = value ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
    }
}
