/*
 * Builds a scrollable gallery with one card per entry in WelvalixReferenceSignatures.All. Each card
 * pairs a small plot of the signature's V-I loop with its name, category and description. All
 * cards are built once, in the constructor. BuildMiniPlot draws the trace and returns its rotation
 * direction, which BuildCard turns into a glyph after the category. AddArrowhead marks that
 * direction on the plot only when one was found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Collections;
using WELVALIX.App.Theming;
using WELVALIX.Instrument.Reference;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// In-app viewer for the stored reference signatures.
/// Each card renders that component's characteristic V-I trace as a mini plot.
/// </summary>
public sealed class WelvalixBasicExamplesView : UserControl
{
    private const double PlotW = 104, PlotH = 84, Pad = 6;
    private const double CardW = 304;

    public WelvalixBasicExamplesView()
    {
        Background = PillPalette.Brush("colourPanelBg");

        // Scrolling is vertical only, which keeps the panel's width bounded, so the WrapPanel
        // wraps the fixed-width cards into rows.
        var list = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        foreach (var sig in WelvalixReferenceSignatures.All) list.Children.Add(BuildCard(sig));

        var intro = new TextBlock
        {
            Text = "Match the live V-I trace to a known component. Each mini plot is that part's characteristic signature.",
            FontSize = 11, Foreground = PillPalette.Brush("WelvalixLabelGrey"), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Thickness(8, 6, 8, 6)
        };

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new StackPanel { Children = { intro, list } }
        };
    }

    private static Control BuildCard(WelvalixReferenceSignature sig)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        // The spin is returned by the plot builder so the text column shows the same direction
        // that the arrow on the plot shows.
        var (plot, spin) = BuildMiniPlot(sig.V, sig.I);
        Grid.SetColumn(plot, 0);
        grid.Children.Add(plot);

        var text = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = sig.Name, FontWeight = FontWeight.Bold, FontSize = 12, Foreground = PillPalette.Brush("WelvalixWhite"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        
        // A None spin adds nothing to the category line.
        string spinGlyph = spin == WelvalixCometSpin.Clockwise ? "  ⟳" : (spin == WelvalixCometSpin.CounterClockwise ? "  ⟲" : "");
        text.Children.Add(new TextBlock { Text = sig.Category.ToUpperInvariant() + spinGlyph, FontSize = 9, FontWeight = FontWeight.Bold, Foreground = PillPalette.Brush("WelvalixGreen"), Margin = new Thickness(0, 1, 0, 2) });
        text.Children.Add(new TextBlock { Text = sig.Description, FontSize = 10.5, LineHeight = 14, Foreground = PillPalette.Brush("WelvalixLabelGrey"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        return new Border
        {
            Width = CardW,
            BorderBrush = PillPalette.Brush("colourPillEdgingInactive"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7),
            Margin = new Thickness(4),
            Child = grid
        };
    }

    /// <summary>
    /// Expects v and i to be non-empty, scaled to -1..1, and with i at least as long as v; values
    /// outside that range are drawn past the plot edge.
    /// </summary>
    private static (Control control, WelvalixCometSpin spin) BuildMiniPlot(double[] v, double[] i)
    {
        // Maps -1..1 onto the padded canvas: x = -1 gives 6 and x = 1 gives 98; for Y, y = -1
        // gives 78 and y = 1 gives 6, so positive current points up.
        double X(double x) => Pad + (x + 1.0) / 2.0 * (PlotW - 2 * Pad);
        double Y(double y) => PlotH - Pad - (y + 1.0) / 2.0 * (PlotH - 2 * Pad);

        var canvas = new Canvas { Width = PlotW, Height = PlotH };
        // graticule: V0 and I0 axes
        var faint = new SolidColorBrush(Color.Parse("#33FFFFFF"), 1);
        canvas.Children.Add(new Line { StartPoint = new Avalonia.Point(X(-1), Y(0)), EndPoint = new Avalonia.Point(X(1), Y(0)), Stroke = faint, StrokeThickness = 1 });
        canvas.Children.Add(new Line { StartPoint = new Avalonia.Point(X(0), Y(-1)), EndPoint = new Avalonia.Point(X(0), Y(1)), Stroke = faint, StrokeThickness = 1 });

        // Trace polyline
        int count = v.Length;
        var pts = new AvaloniaList<Avalonia.Point>();
        for (int k = 0; k < count; k++) pts.Add(new Avalonia.Point(X(v[k]), Y(i[k])));
        // Repeating the first point draws the segment back to the start, so the loop is closed.
        pts.Add(new Avalonia.Point(X(v[0]), Y(i[0]))); // close loop
        canvas.Children.Add(new Polyline { Points = pts, Stroke = PillPalette.Brush("colourWELVALIXTraceGolden"), StrokeThickness = 1.6, StrokeJoin = PenLineJoin.Round });

        // identify spin direction (geometric winding)
        double[] cx = new double[count];
        double[] cy = new double[count];
        // Negating the screen Y makes it upward-positive again, so the winding tested is the one
        // seen on screen and not its mirror image.
        for (int k = 0; k < count; k++) { cx[k] = X(v[k]); cy[k] = -Y(i[k]); } // flipped Y screen orientation
        WelvalixCometSpin spin = WelvalixComet.Spin(cx, cy, 0.08);

        // Traces with no detected direction get no arrowhead.
        if (spin != WelvalixCometSpin.None)
        {
            AddArrowhead(canvas, X, Y, v, i);
        }

        var border = new Border
        {
            Width = PlotW + 2, Height = PlotH + 2,
            BorderBrush = new SolidColorBrush(Color.Parse("#44FFFFFF"), 1),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.Parse("#10FFFFFF"), 1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = canvas
        };
        return (border, spin);
    }

    private static void AddArrowhead(Canvas canvas, System.Func<double, double> X, System.Func<double, double> Y, double[] v, double[] i)
    {
        int count = v.Length;
        // The arrow sits an eighth of the way along the trace and points toward the sample three
        // steps later, wrapping for short traces: 64 samples give p1 = 8 and p2 = 11, and 2
        // samples give 0 and 1.
        int p1 = count / 8;
        int p2 = (p1 + 3) % count;

        var pt = new Avalonia.Point(X(v[p1]), Y(i[p1]));
        var npt = new Avalonia.Point(X(v[p2]), Y(i[p2]));

        double dx = npt.X - pt.X;
        double dy = npt.Y - pt.Y;
        double len = System.Math.Sqrt(dx * dx + dy * dy);
        // Two coincident samples give no direction, so no arrow is drawn instead of dividing by
        // zero.
        if (len < 1e-6) return;
        dx /= len; dy /= len;

        // The unit direction turned a quarter turn, used to push the base corners out to either
        // side.
        double px = -dy;
        double py = dx;

        // The tip is 6 px ahead of the sample, and the base corners are 1.5 px behind it and 3.6
        // px to each side, giving a triangle 7.5 px long and 7.2 px wide.
        var tip = new Avalonia.Point(pt.X + dx * 6, pt.Y + dy * 6);
        var base1 = new Avalonia.Point(pt.X - dx * 1.5 + px * 3.6, pt.Y - dy * 1.5 + py * 3.6);
        var base2 = new Avalonia.Point(pt.X - dx * 1.5 - px * 3.6, pt.Y - dy * 1.5 - py * 3.6);

        var arrow = new Polygon
        {
            Points = new AvaloniaList<Avalonia.Point> { tip, base1, base2 },
            Fill = Brushes.White
        };
        canvas.Children.Add(arrow);
    }
}
