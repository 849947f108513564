/*
 * Wraps a small fixed-height Button whose content is a TextBlock and re-raises the button's clicks
 * as its own Clicked event, with this control as sender. The IsActive flag picks one of two sets
 * of palette keys for the background, text and edge brushes. ApplyPillPalette re-reads all three
 * brushes whenever the flag changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using WELVALIX.App.Theming;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Controls;

public sealed class WelvalixPillButton : UserControl
{
    private readonly Button _button;
    private readonly TextBlock _label;
    private bool _isActive;

    public WelvalixPillButton()
    {
        _label = new TextBlock
        {
            Text = PillLabel.Pad(""),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _button = new Button
        {
            Content = _label,
            Height = 20,
            Padding = new Thickness(6, 0),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        _button.Classes.Add("inc");
        _button.Click += (_, _) => Clicked?.Invoke(this, EventArgs.Empty);

        Content = _button;
        // Called once here so the inactive colours are applied before IsActive is ever assigned,
        // because the setter does nothing when the value is unchanged.
        ApplyPillPalette();
    }

    public event EventHandler? Clicked;

    public string Label
    {
        // Text is stored through PillLabel.Pad, so the getter trims it and returns the label
        // without surrounding whitespace.
        get => (_label.Text ?? "").Trim();
        set => _label.Text = PillLabel.Pad(value);
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value)
                return;
            _isActive = value;
            ApplyPillPalette();
        }
    }

    private void ApplyPillPalette()
    {
        _button.Background = PillPalette.Brush(_isActive ? "colourPillActive" : "colourPillInactive");
        _button.Foreground = PillPalette.Brush(_isActive ? "colourPillTextActive" : "colourPillTextInactive");
        _button.BorderBrush = PillPalette.Brush(_isActive ? "colourPillEdgingActive" : "colourPillEdgingInactive");
    }
}
