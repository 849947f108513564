/*
 * Base for ribbon image buttons that run a test-plan action. The constructor builds a fixed-size
 * flat button with a white-recolored icon above a wrapped caption. A click resolves the owning
 * window and passes it to the subclass's InvokeAsync. When a module id is given, the button
 * follows the workspace mode store while attached and greys out whenever the ribbon policy
 * disallows that module in the current mode.
 */
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WELVALIX.App;
using WELVALIX.App.Welvalix;
using WELVALIX.App.Theming;
using WELVALIX.App.Controls;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Matches DWF's circuit pill: 86px wide, 78px tall, and a 72x48 image sitting
/// above a wrapped one-line caption near the bottom.
/// </summary>
public abstract class WelvalixTestPlanActionPill : UserControl
{
    protected const double ButtonWidth = 86;
    protected const double ButtonHeight = 78;
    protected const double IconWidth = 72;
    protected const double IconHeight = 48;

    protected readonly string _instrumentId;
    readonly string _moduleId;
    readonly Button _button;
    /// <summary>
    /// Non-null exactly while subscribed to mode changes, so it also serves as the subscribed flag
    /// for attach and detach.
    /// </summary>
    Action<string>? _onModeChanged;

    protected WelvalixTestPlanActionPill(
        string instrumentId,
        string label,
        string iconFilename = "file.png",
        string moduleId = "",
        string tooltip = "")
    {
        _instrumentId = instrumentId;
        _moduleId = moduleId;

        var image = new Image
        {
            Source = GetIcon(iconFilename),
            Width = IconWidth,
            Height = IconHeight,
            Stretch = Avalonia.Media.Stretch.Uniform
        };

        // MaxWidth is 80 for the 86-wide button, so long labels wrap onto more lines instead of
        // widening the button.
        var text = new TextBlock
        {
            Text = label,
            FontSize = 11,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Foreground = Avalonia.Media.Brushes.White,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            MaxWidth = ButtonWidth - 6
        };

        var content = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Spacing = 2,
            Children = { image, text }
        };

        _button = new Button
        {
            Width = ButtonWidth,
            Height = ButtonHeight,
            Padding = new Thickness(2, 0),
            Content = content,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Stretch,
            Background = PillPalette.Brush("colourRibbonBg"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0)
        };
        _button.Classes.Add("flatpill");
        _button.Click += async (_, _) =>
        {
            // With no resolvable owning window the click does nothing, and InvokeAsync is never
            // called.
            var topLevel = WelvalixOwnerWindow.Resolve(this);
            if (topLevel == null) return;
            await InvokeAsync(topLevel);
        };
        if (!string.IsNullOrEmpty(tooltip)) ToolTip.SetTip(_button, tooltip);  // plain-English hover text

        Content = _button;

        // A mode-gated button greys out according to the workspace mode instead of failing
        // in-handler. Buttons without a moduleId always stay enabled.
        if (!string.IsNullOrEmpty(_moduleId))
        {
            AttachedToVisualTree += (_, _) =>
            {
                // A second attach without a detach in between keeps the existing subscription
                // instead of adding another.
                if (_onModeChanged != null) return;
                _onModeChanged = id =>
                {
                    if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                    Dispatcher.UIThread.Post(RefreshEnabled);
                };
                WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
                // Refreshing at once picks up mode changes made while detached, because no handler
                // was listening then.
                RefreshEnabled();
            };
            DetachedFromVisualTree += (_, _) =>
            {
                if (_onModeChanged == null) return;
                WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
                _onModeChanged = null;
            };
        }
    }

    public bool IsActionEnabled => _button.IsEnabled;

    void RefreshEnabled()
    {
        bool enabled = WelvalixRibbonPolicy.ButtonEnabled(
            _moduleId, WelvalixWorkspaceModeStore.Instance.Get(_instrumentId));
        _button.IsEnabled = enabled;
        // Disabled buttons drop to 0.35 opacity. Buttons built without a moduleId never reach this
        // method, so they stay enabled at full opacity.
        _button.Opacity = enabled ? 1.0 : 0.35;
    }

    protected abstract Task InvokeAsync(TopLevel topLevel);

    // Chrome icons recolored white. Cached per file so a strip rebuild doesn't re-recolor.
    static readonly Dictionary<string, Bitmap> IconCache = new();

    /// <summary>
    /// The first request for a file name loads and recolors it. Later requests return the same
    /// Bitmap, so every pill using that file shares one instance for the life of the process.
    /// </summary>
    static Bitmap GetIcon(string filename)
    {
        if (!IconCache.TryGetValue(filename, out var bm))
        {
            bm = IconRecolor.LoadAndRecolorChromeIcon(filename, SkiaSharp.SKColors.White);
            IconCache[filename] = bm;
        }
        return bm;
    }
}
