/*
 * Builds a borderless, topmost, centred splash window with an optional recoloured logo, a header
 * row showing the branded name followed by animated dots, and a fixed-height log box. Status lines
 * passed to AppendLine go into a SplashLineBuffer, and the log text is rebuilt from that buffer on
 * the UI dispatcher. A DispatcherTimer started in the constructor changes the dot count every
 * 250ms and is stopped when the window closes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Media.Immutable;
using WELVALIX.Core;
using WELVALIX.Core.UI;
using SkiaSharp;
using WELVALIX.App.Controls;

namespace WELVALIX.App.Views;

/// <summary>
/// Async splash shown during main-window startup. Black 460x280 box
/// with the two-tone logo and a 6-row terminal-style log of status
/// lines we change as init proceeds.
/// </summary>
internal sealed class SplashWindow : Window
{
    private readonly TextBlock _status;
    private readonly TextBlock _dots;
    private readonly SplashLineBuffer _buffer;
    private readonly DispatcherTimer _dotTimer;
    private int _dotPhase;

    public SplashWindow()
    {
        // The log shell is a fixed 92px high and clips its content, so rows that do not fit are
        // cut off rather than growing the window.
        _buffer = new SplashLineBuffer(6);

        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 460;
        Height = 280;

        Background = new SolidColorBrush(Color.FromRgb(10, 10, 10));

        var stack = new StackPanel { Margin = new Thickness(20), Spacing = 8 };

        // Big coloured logo, recoloured two-tone from the colourLogoText and
        // colourLogoPlus resources. Pre-theme splash uses defaults.
        try
        {
            // The first and third colours are fixed. The second and fourth are read from the named
            // resources, with white and the same cyan passed as defaults.
            var splashFill   = new SKColor(35, 31, 32);
            var splashTarget = new SKColor(21, 155, 215);          // accent cyan
            var splashBg     = WELVALIX.App.Controls.IconRecolor
                .GetSKColorFromResource("colourLogoText", new SKColor(255, 255, 255));
            var splashTarget2 = WELVALIX.App.Controls.IconRecolor
                .GetSKColorFromResource("colourLogoPlus", new SKColor(21, 155, 215));

            var coloured = WELVALIX.App.Controls.IconRecolor.LoadTwoToneLogo(
                "logo_web.png",
                splashFill, splashBg,
                splashTarget, splashTarget2);
            // A null result simply leaves out the logo, and the header row becomes the first
            // child. Any exception thrown while recolouring is swallowed by the catch below for
            // the same effect.
            if (coloured is not null)
            {
                var logo = new Image
                {
                    Source = coloured,
                    Width = 300,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                stack.Children.Add(logo);
            }
        }
        catch { /* optional logo */ }

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Wrap label+dots in one row and centre the WHOLE row.
        headerRow.Children.Add(new TextBlock
        {
            // AppVersion.Branded already includes the mode (alpha / public /
            // released alpha), so just append " is starting".
            Text = AppVersion.Branded + " is starting",
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Fixed-width animated dots — Width locked to fit three glyphs at
        // this font size.
        _dots = new TextBlock
        {
            Text = ".",
            Width = 22,
            Foreground = Brushes.White,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The dots sit in their own block with a fixed width, so changing the dot count does not
        // shift the centred row.
        headerRow.Children.Add(_dots);
        stack.Children.Add(headerRow);

        // Terminal log shell — fixed height.
        _status = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(140, 140, 140)),
            FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New, monospace"),
            FontSize = 11,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        var shell = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(5, 5, 5)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 5),
            Height = 92,
            ClipToBounds = true,
            Child = _status,
        };
        stack.Children.Add(shell);

        // The outer border draws a 1px frame in the same 21,155,215 cyan used for the logo.
        Content = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x15, 0x9b, 0xd7)),
            BorderThickness = new Thickness(1),
            Child = stack,
        };

        // Animate the "..." after "is starting" — cycles 1→2→3 dots while
        // the splash is open.
        _dotTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _dotTimer.Tick += (_, _) =>
        {
            _dotPhase++;
            // Worked example: the text starts as ".", then phase 1 gives 1%3+1 = 2 dots, phase 2
            // gives 3, and phase 3 gives 1 again. The cycle repeats as 1, 2, 3.
            _dots.Text = new string('.', (_dotPhase % 3) + 1);
        };
        _dotTimer.Start();
    }

    /// <summary>
    /// Append a status line to the log.
    /// </summary>
    public void AppendLine(string line)
    {
        _buffer.Append(line + "\n");
        // The buffer is updated on the caller's thread, while the TextBlock is changed only
        // through the UI dispatcher. Each posted update joins the whole buffer, so it shows its
        // contents as they stand when the post runs.
        Dispatcher.UIThread.Post(() => _status.Text = string.Join("\n", _buffer.Lines));
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Without this the timer would keep ticking after close and go on writing to the dots of a
        // window that is gone.
        _dotTimer.Stop();
        base.OnClosed(e);
    }
}
