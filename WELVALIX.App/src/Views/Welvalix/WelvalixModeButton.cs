/*
 * Builds one fixed-size ribbon button: an icon or glyph above a label, inside a bordered box whose
 * press raises Clicked. Two flags, active and interaction-enabled, feed a single ApplyVisuals
 * pass. That pass sets colours, font weight, opacity, cursor and which pre-recoloured icon bitmap
 * is shown. The setters repaint only when a flag actually changes.
 */
using Avalonia;
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SkiaSharp;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// One chunky mode button for the mode pills. Emoji glyph (or a chrome PNG icon via
/// <c>iconFile</c>) above a short label, ribbon background at rest, blue background + bold text
/// when active. Dimmed with an arrow cursor when interaction is disabled.
/// </summary>
public sealed class WelvalixModeButton : UserControl
{
    private const double ButtonWidth  = 86; // Matches existing RIBBON buttons
    private const double ButtonHeight = 78;

    private readonly Border _border;
    private readonly TextBlock _glyph;
    private readonly TextBlock _label;
    private readonly Image? _iconImage;
    private readonly Bitmap? _iconActive;
    private readonly Bitmap? _iconInactive;

    private bool _isActive;
    private bool _enabled;

    public WelvalixModeButton(string glyph, string label, string tooltip, string? iconFile = null, bool mirrorIcon = false)
    {
        // Bool fields default to false, so this is set before the first ApplyVisuals; a new button
        // starts enabled and inactive.
        _enabled = true;
        
        _glyph = new TextBlock
        {
            Text = glyph,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        _label = new TextBlock
        {
            Text = label,
            FontSize = 11,
            MaxWidth = 80,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // Two copies of the icon are recoloured up front, one for the #2B90DC active background
        // and one for the chrome background, so a state change only swaps Source.
        if (iconFile != null)
        {
            var ribbonIconHard = new SKColor(43, 144, 220); // #2B90DC
            var ribbonColor = new SKColor(255, 255, 255);   // White
            _iconActive = IconRecolor.LoadAndRecolorChromeIconInverted(iconFile, ribbonIconHard, ribbonColor);
            _iconInactive = IconRecolor.LoadAndRecolorChromeIconInverted(iconFile, IconRecolor.ChromeBackground, ribbonColor);

            // The image is used only when both bitmaps loaded; if either is null, the glyph text
            // is shown instead.
            if (_iconActive != null && _iconInactive != null)
            {
                _iconImage = new Image { Width = 72, Height = 48, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
            }

            if (mirrorIcon && _iconImage != null)
            {
                // A horizontal scale of -1 about the centre mirrors the icon left to right without
                // shifting it.
                _iconImage.RenderTransform = new ScaleTransform(-1, 1);
                _iconImage.RenderTransformOrigin = RelativePoint.Center;
            }
        }

        var inner = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        inner.Children.Add(_iconImage ?? (Control)_glyph);
        inner.Children.Add(_label);

        _border = new Border
        {
            Width = ButtonWidth,
            Height = ButtonHeight,
            Child = inner,
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Acts on press rather than release. While the button is disabled the press is ignored,
        // though the tooltip still shows.
        _border.PointerPressed += (_, _) =>
        {
            if (_enabled)
                Clicked?.Invoke(this, EventArgs.Empty);
        };
        ToolTip.SetTip(_border, tooltip);

        Content = _border;
        ApplyVisuals();
    }

    public event EventHandler? Clicked;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            ApplyVisuals();
        }
    }

    public bool IsInteractionEnabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            ApplyVisuals();
        }
    }

    private void ApplyVisuals()
    {
        // Disabled dims the button to 35% and shows an arrow cursor, so the hand cursor appears
        // only when a press will raise Clicked.
        _border.Opacity = _enabled ? 1.0 : 0.35;
        _border.Cursor = new Cursor(_enabled ? StandardCursorType.Hand : StandardCursorType.Arrow);

        var ribbonHard = new SolidColorBrush(Color.Parse("#2B90DC"));
        var chromeBg = PillPalette.Brush("colourRibbonBg");

        // Border and background use the same brush, so the 1px border never shows as a separate
        // outline in either state.
        _border.Background = _isActive ? ribbonHard : chromeBg;
        _border.BorderBrush = _isActive ? ribbonHard : chromeBg;

        if (_iconImage != null)
        {
            _iconImage.Source = _isActive ? _iconActive : _iconInactive;
        }

        var white = PillPalette.Brush("WelvalixWhite");
        _glyph.Foreground = white;
        _label.Foreground = white;
        _label.FontWeight = _isActive ? FontWeight.Bold : FontWeight.Normal;
        _glyph.FontWeight = _isActive ? FontWeight.Bold : FontWeight.Normal;
    }
}
