/*
 * A labelled value with a step-down and a step-up button on either side, re-raised as Decremented
 * and Incremented. The host sets Value after each step; the control keeps no number of its own.
 * SubContent (option pills and the like) sits under the value row. Compact tightens the fonts and
 * padding; ShowSteppers false turns it into a read-only readout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Controls;

public sealed class IncDecControl : UserControl
{
    private readonly TextBlock _label;
    private readonly TextBlock _value;
    private readonly Button _down;
    private readonly Button _up;
    private readonly ContentControl _sub;
    private readonly StackPanel _body;
    private bool _compact;

    public IncDecControl()
    {
        _label = new TextBlock { Foreground = PillPalette.Brush("WelvalixLabelGrey"), HorizontalAlignment = HorizontalAlignment.Center };
        _value = new TextBlock { Text = "-", FontWeight = FontWeight.Bold, Foreground = PillPalette.Brush("WelvalixWhite"),
                                 VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        _down = Stepper("−");
        _up = Stepper("+");
        _down.Click += (_, _) => Decremented?.Invoke(this, EventArgs.Empty);
        _up.Click += (_, _) => Incremented?.Invoke(this, EventArgs.Empty);
        _sub = new ContentControl { IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(_value, 1);
        Grid.SetColumn(_up, 2);
        row.Children.Add(_down);
        row.Children.Add(_value);
        row.Children.Add(_up);

        _body = new StackPanel { Spacing = 2, Children = { _label, row, _sub } };
        Content = new Border { Background = PillPalette.Brush("WelvalixDarkBg"), Padding = new Thickness(6, 4), Child = _body };
        ApplyCompact();
    }

    public event EventHandler? Incremented;
    public event EventHandler? Decremented;

    public string Label { get => _label.Text ?? ""; set => _label.Text = value; }

    public string Value { get => _value.Text ?? ""; set => _value.Text = value; }

    public bool Compact
    {
        get => _compact;
        set { _compact = value; ApplyCompact(); }
    }

    public bool ShowSteppers
    {
        get => _up.IsVisible;
        set => _up.IsVisible = _down.IsVisible = value;
    }

    /// <summary>Extra content under the value row; null hides the slot.</summary>
    public Control? SubContent
    {
        get => _sub.Content as Control;
        set { _sub.Content = value; _sub.IsVisible = value is not null; }
    }

    /// <summary>Where the label, value row and sub-content sit in the tile's height.</summary>
    public VerticalAlignment ContentAlignment
    {
        get => _body.VerticalAlignment;
        set => _body.VerticalAlignment = value;
    }

    private void ApplyCompact()
    {
        _label.FontSize = _compact ? 10 : 12;
        _value.FontSize = _compact ? 13 : 18;
        _down.MinWidth = _up.MinWidth = _compact ? 22 : 30;
    }

    private static Button Stepper(string glyph) => new()
    {
        Content = glyph,
        Padding = new Thickness(6, 0),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Background = PillPalette.Brush("colourPillInactive"),
        Foreground = PillPalette.Brush("colourPillTextActive"),
        BorderBrush = PillPalette.Brush("colourPillEdgingInactive"),
        BorderThickness = new Thickness(1),
    };
}
