/*
 * Arranges body controls either as a vertical stack with horizontal dividers between them or as a
 * grid of equal-width columns split by vertical lines. Each body is first detached from any Panel
 * parent, so the same controls can be arranged again, for example when switching between stacked
 * and column modes.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace WELVALIX.App.Views;

/// <summary>
/// Injects 1px divider controls between card-area bodies and arranges the
/// bodies in a vertical stack (<c>columns==false</c>) or a horizontal
/// <see cref="Grid"/> with <see cref="GridUnitType.Star"/> body columns and
/// non-body divider columns (<c>columns==true</c>). Zero bodies return an
/// empty stack or grid.
/// </summary>
public static class SectionLayout
{
    public static Control Arrange(IReadOnlyList<Control> bodies, bool columns, IBrush dividerBrush)
    {
        // Detach bodies from any prior parent so reflowing doesn't throw
        // "already has a parent".
        foreach (var b in bodies)
            if (b.Parent is Panel p) p.Children.Remove(b);

        if (!columns)
        {
            var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
            for (int i = 0; i < bodies.Count; i++)
            {
                if (i > 0) stack.Children.Add(SectionDivider.Line(dividerBrush));
                stack.Children.Add(bodies[i]);
            }
            return stack;
        }

        // Column layout: col0 body*, col1 divider Auto, col2 body*, col3 divider Auto, ...
        var grid = new Grid();
        // For n bodies this adds 2n-1 columns. For 3 bodies that is Star, Auto, Star, Auto, Star:
        // the bodies share the width equally and each divider column is only as wide as its line.
        for (int i = 0; i < bodies.Count; i++)
        {
            if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            grid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
        }
        // col advances in the same order the definitions were added, so body i lands in column 2i
        // and the divider before it in column 2i-1.
        int col = 0;
        for (int i = 0; i < bodies.Count; i++)
        {
            if (i > 0)
            {
                // Vertical 1px divider matching card height.
                var vline = VLine(dividerBrush);
                Grid.SetColumn(vline, col);
                grid.Children.Add(vline);
                col++;
            }
            var b = bodies[i];
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            Grid.SetColumn(b, col);
            grid.Children.Add(b);
            col++;
        }
        return grid;
    }

    /// <summary>
    /// The Auto column sizes to this border: 1px of line plus 6px of margin on each side, 13px in
    /// all.
    /// </summary>
    private static Border VLine(IBrush brush) => new()
    {
        Width = 1,
        Background = brush,
        VerticalAlignment = VerticalAlignment.Stretch,
        Margin = new Thickness(6, 0),
    };
}
