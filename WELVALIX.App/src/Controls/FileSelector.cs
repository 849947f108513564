/*
 * The fileSelector ribbon section: a browse button that picks a file through the window's storage
 * provider and shows its name. With ShowGotoButtons, two more buttons step to the previous or next
 * file (by name) in the same folder. Compact tightens the font and padding.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Controls;

/// <summary>File picker row with optional previous / next file buttons.</summary>
public sealed class FileSelector : UserControl
{
    private readonly TextBlock _name;
    private readonly Button _browse;
    private readonly Button _prev;
    private readonly Button _next;
    private string? _path;
    private bool _compact;

    public FileSelector()
    {
        _name = new TextBlock { Text = "No file", Foreground = PillPalette.Brush("WelvalixWhite"),
                                VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        _browse = SmallButton("Browse…");
        _prev = SmallButton("◀");
        _next = SmallButton("▶");
        _browse.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
            if (files.Count > 0) Show(files[0].TryGetLocalPath());
        };
        _prev.Click += (_, _) => Step(-1);
        _next.Click += (_, _) => Step(+1);
        _prev.IsVisible = _next.IsVisible = false;

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        Grid.SetColumn(_name, 1);
        Grid.SetColumn(_prev, 2);
        Grid.SetColumn(_next, 3);
        row.Children.Add(_browse);
        row.Children.Add(_name);
        row.Children.Add(_prev);
        row.Children.Add(_next);
        Content = new Border { Background = PillPalette.Brush("WelvalixDarkBg"), Padding = new Thickness(6, 4), Child = row };
        ApplyCompact();
    }

    /// <summary>Shows the previous / next file buttons.</summary>
    public bool ShowGotoButtons
    {
        get => _prev.IsVisible;
        set => _prev.IsVisible = _next.IsVisible = value;
    }

    /// <summary>Smaller font and padding for narrow ribbons.</summary>
    public bool Compact
    {
        get => _compact;
        set { _compact = value; ApplyCompact(); }
    }

    /// <summary>Moves to the neighbouring file of the current one, in name order; stops at either end.</summary>
    private void Step(int direction)
    {
        var dir = Path.GetDirectoryName(_path);
        if (dir == null || !Directory.Exists(dir)) return;
        var files = Directory.GetFiles(dir).Order(StringComparer.OrdinalIgnoreCase).ToList();
        int i = files.IndexOf(_path!) + direction;
        if (i >= 0 && i < files.Count) Show(files[i]);
    }

    private void Show(string? path)
    {
        if (path == null) return;
        _path = path;
        _name.Text = Path.GetFileName(path);
        ToolTip.SetTip(_name, path);
    }

    private void ApplyCompact()
    {
        _name.FontSize = _compact ? 11 : 13;
        _name.Margin = new Thickness(_compact ? 4 : 8, 0);
    }

    private static Button SmallButton(string text) => new()
    {
        Content = text,
        Padding = new Thickness(6, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Background = PillPalette.Brush("colourPillInactive"),
        Foreground = PillPalette.Brush("colourPillTextActive"),
        BorderBrush = PillPalette.Brush("colourPillEdgingInactive"),
        BorderThickness = new Thickness(1),
    };
}
