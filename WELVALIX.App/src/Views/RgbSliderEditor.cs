/*
 * Opens a fixed-size dialog that edits one shared SolidColorBrush in place and saves every change
 * through ColourOverrideStore.SetAndSave under the given key. The three 0–255 sliders, the hex
 * text box and the Random button all feed ApplyColour. ApplyColour writes the brush, saves the
 * colour, refreshes the preview and then updates the other inputs to match. The _suppress flag
 * keeps slider values set by code from re-entering SliderChanged. The constructor fills the
 * sliders before it attaches their handlers, so opening the dialog saves nothing.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using WELVALIX.App.Theming;

namespace WELVALIX.App.Views;

public sealed class RgbSliderEditor : Window
{
    /// <summary>
    /// The caller's brush is changed in place, so every control using this same instance repaints
    /// when the colour changes.
    /// </summary>
    readonly SolidColorBrush _brush;
    readonly ColourOverrideStore _store;
    readonly string _key;
    readonly Slider _rSlider;
    readonly Slider _gSlider;
    readonly Slider _bSlider;
    readonly TextBox _hexBox;
    readonly Border _previewSwatch;
    /// <summary>
    /// This is true while SetSlidersFromColour writes the three sliders, so SliderChanged ignores
    /// those writes.
    /// </summary>
    bool _suppress;

    public RgbSliderEditor
        (string key, SolidColorBrush brush, ColourOverrideStore store)
    {
        _key = key;
        _brush = brush;
        _store = store;

        Title = $"Edit colour - {key}";
        Width = 460; SizeToContent = SizeToContent.Height;
        Background = new SolidColorBrush(Color.Parse("#0C0C0C"));
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;

        // The swatch starts with the shared brush itself, and ApplyColour later swaps in a new
        // brush for each new colour.
        _previewSwatch = new Border
        {
            Height = 60,
            Background = brush,
            BorderBrush = new SolidColorBrush(Color.Parse("#AAAAAA")),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 12)
        };

        _rSlider = MakeSlider();
        _gSlider = MakeSlider();
        _bSlider = MakeSlider();

        var rRow = MakeRow("R", _rSlider, "#FF6666");
        var gRow = MakeRow("G", _gSlider, "#66FF66");
        var bRow = MakeRow("B", _bSlider, "#6699FF");

        _hexBox = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            Background = new SolidColorBrush(Color.Parse("#1A1A1A")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#303030")),
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Enter and Tab commit the hex text, and marking the event handled stops the key event
        // from routing any further.
        _hexBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                ApplyFromHex();
                e.Handled = true;
            }
        };
        // Leaving the box also commits the text, so a typed value is applied even without pressing
        // Enter.
        _hexBox.LostFocus += (_, _) => ApplyFromHex();

        var hexLabel = new TextBlock
        {
            Text = "Hex (e.g. #FF44AA):",
            Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")),
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 2)
        };

        var closeBtn = new Button
        {
            Content = "Close",
            Padding = new Thickness(14, 6),
            Background = new SolidColorBrush(Color.Parse("#003300")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"))
        };
        closeBtn.Click += (_, _) => Close();

        var randBtn = new Button
        {
            Content = "Random",
            Padding = new Thickness(14, 6),
            Background = new SolidColorBrush(Color.Parse("#414141")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Random colour applied to the target so you can identify which UI element
        // is using this brush.
        ToolTip.SetTip(randBtn,
            "Apply a random colour to identify which UI element uses this brush.");
        randBtn.Click += (_, _) =>
        {
            // Next(256) gives 0–255 for each channel and alpha is fixed at 255; passing
            // fromSliders false makes ApplyColour move the sliders to the new colour.
            var rnd = new Random();
            ApplyColour(
                Color.FromArgb(255,
                    (byte)rnd.Next(256),
                    (byte)rnd.Next(256),
                    (byte)rnd.Next(256)),
                fromSliders: false);
        };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        btnRow.Children.Add(randBtn);
        btnRow.Children.Add(closeBtn);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(_previewSwatch);
        panel.Children.Add(rRow);
        panel.Children.Add(gRow);
        panel.Children.Add(bRow);
        panel.Children.Add(hexLabel);
        panel.Children.Add(_hexBox);
        panel.Children.Add(btnRow);

        Content = panel;

        // Initialise sliders and hex.
        SetSlidersFromColour(brush.Color);
        // The sliders and hex box are filled before the PropertyChanged handlers are attached, so
        // this first fill neither saves nor changes the brush.
        _hexBox.Text = HexOf(brush.Color);

        _rSlider.PropertyChanged += SliderChanged;
        _gSlider.PropertyChanged += SliderChanged;
        _bSlider.PropertyChanged += SliderChanged;
    }

    static Slider MakeSlider()
    {
        // The 0–255 range matches one colour byte, so the byte casts in SliderChanged stay in
        // range; snapping is off, so values can be fractional.
        return new Slider
        {
            Minimum = 0,
            Maximum = 255,
            SmallChange = 1,
            LargeChange = 16,
            TickFrequency = 16,
            IsSnapToTickEnabled = false,
            Width = 280
        };
    }

    static Control MakeRow(string label, Slider slider, string accentHex)
    {
        var labelBlock = new TextBlock
        {
            Text = label,
            Width = 18,
            Foreground = new SolidColorBrush(Color.Parse(accentHex)),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };

        var valueBlock = new TextBlock
        {
            Width = 38,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            FontFamily = new FontFamily("Consolas"),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Shows the slider value as a whole number through IntFormatConverter, so 127.8 shows as
        // 127, the same byte SliderChanged uses.
        valueBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding
        {
            Source = slider,
            Path = nameof(Slider.Value),
            Converter = new IntFormatConverter()
        });

        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 2, 0, 2)
        };
        inner.Children.Add(labelBlock);
        inner.Children.Add(slider);
        inner.Children.Add(valueBlock);
        return inner;
    }

    void SetSlidersFromColour(Color c)
    {
        // Without this flag, each assignment would raise SliderChanged while the other two sliders
        // still hold the old colour, which would apply and save mixed in-between colours.
        _suppress = true;
        _rSlider.Value = c.R;
        _gSlider.Value = c.G;
        _bSlider.Value = c.B;
        _suppress = false;
    }

    void SliderChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_suppress) return;
        // PropertyChanged fires for every slider property, so only changes to Value count.
        if (e.Property != RangeBase.ValueProperty) return;

        // The byte cast truncates, so a value of 200.7 becomes 200; colours from the sliders
        // always have alpha 255.
        var c = Color.FromArgb(
            255,
            (byte)_rSlider.Value,
            (byte)_gSlider.Value,
            (byte)_bSlider.Value);
        ApplyColour(c, fromSliders: true);
    }

    void ApplyFromHex()
    {
        try
        {
            // Color.Parse throws on text it cannot read, including the empty string used when the
            // text is null.
            var c = Color.Parse(_hexBox.Text?.Trim() ?? "");
            ApplyColour(c, fromSliders: false);
        }
        catch
        {
            // Unreadable input is dropped by showing the hex of the brush's current colour again,
            // and nothing is saved.
            _hexBox.Text = HexOf(_brush.Color);
        }
    }

    /// <summary>
    /// Every edit passes through here: first the brush, then the store, the preview, the sliders
    /// (unless they caused the change) and the hex text. A slider move that truncates to the same
    /// colour returns early; for example, 100.2 and then 100.6 both give 100.
    /// </summary>
    void ApplyColour(Color c, bool fromSliders = false)
    {
        // Skip unchanged slider updates.
        if (_brush.Color == c && fromSliders) return;

        _brush.Color = c;
        // Each accepted change is saved, so a slider drag saves once for each distinct colour
        // step.
        _store.SetAndSave(_key, c);

        // Update the preview swatch.
        _previewSwatch.Background = new SolidColorBrush(c);

        // Update sliders when the change came from elsewhere.
        if (!fromSliders)
        {
            // This is skipped for slider changes, because writing back the truncated byte would
            // snap the dragged slider away from its fractional position.
            SetSlidersFromColour(c);
        }
        _hexBox.Text = HexOf(c);
    }

    static string HexOf(Color c)
    {
        // Gives two upper-case hex digits per channel and leaves out alpha, so R=255, G=68, B=170
        // becomes #FF44AA.
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    sealed class IntFormatConverter : Avalonia.Data.Converters.IValueConverter
    {
        public object? Convert(
            object? value,
            Type targetType,
            object? parameter,
            System.Globalization.CultureInfo culture)
        {
            // Input that is not a double, such as null, is shown as empty text.
            if (value is not double d) return "";
            return ((int)d).ToString();
        }

        /// <summary>
        /// Returning UnsetValue means the label never writes a value back to the slider.
        /// </summary>
        public object? ConvertBack(
            object? value,
            Type targetType,
            object? parameter,
            System.Globalization.CultureInfo culture)
            => AvaloniaProperty.UnsetValue;
    }
}
