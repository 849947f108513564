/*
 * Builds the main screen's chrome from the current experiment and keeps it in step with shared
 * state. Refresh stores the experiment, bus and optional lookups, then Rebuild renders the action
 * strip and info strip from the workspace's slot lists. Each slot is resolved through the
 * experiment's PillDirectory, and the module id picks the pill. The action strip is rebuilt again
 * whenever the global compact flag changes. WireTopRightToolbar builds the Settings, Help and logo
 * buttons and subscribes to NotificationService, so the logo's badge follows the unread count
 * until the view leaves the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Experiments;
using WELVALIX.Core.Instruments;
using WELVALIX.Core.UI;
using WELVALIX.App.Views;
using WELVALIX.App.Welvalix;
using WELVALIX.App.Views.Common;
using WELVALIX.App.Views.SystemPills;
using WELVALIX.Core.Layouts;
using WELVALIX.Core.Layouts.Welvalix;
using WELVALIX.Core.Recording;

namespace WELVALIX.App.Views;

/// <summary>
/// The main screen: a top ribbon with the experiment's action strip, a ribbon
/// readout and the Settings / Help / logo buttons; a central grid host with an
/// optional help dock beside it; and an info strip along the bottom.
/// </summary>
public partial class MainDisplayView : UserControl
{
    /// <summary>
    /// State supplied by Refresh and the setters; the rebuild methods read it and do no other work,
    /// so values set after a Refresh take effect only at the next Refresh.
    /// </summary>
    private Experiment?    _experiment;
    private IBus?          _bus;
    /// <summary>
    /// Guards the one-time subscription to WelvalixCompactStripStore.Changed, so repeated Refresh calls
    /// never stack more handlers.
    /// </summary>
    private bool           _compactStripSubscribed;
    private Action?        _compactStripHandler;
    private Action<Experiment>? _onLayoutChanged;
    private Func<string, InstrumentDescriptor?>? _descriptorLookup;
    private Func<string, IReadOnlyDictionary<string, object?>?>? _snapshotLookup;
    private Func<string, Bitmap?>? _dutIconLookup;
    private Func<string, Bitmap?>? _dutIconLookupSelected;
    private MultiTraceBufferStore? _bufferStore;
    /// <summary>
    /// Control shown in place of the normal grid content. It is read only by Rebuild, so
    /// SetContentOverride must come before Refresh.
    /// </summary>
    private Control? _contentOverride;
    /// <summary>
    /// When set, the session switches the connect slot, comms, connected-units and cal-status pills
    /// to their session-backed forms, and Rebuild adds the ribbon readout.
    /// </summary>
    private WELVALIX.App.Welvalix.WelvalixSession? _session;

    /// <summary>Splitter thickness between dock panels (visible grip between panels).</summary>
    private const int SplitterPx = 2;

    /// <summary>
    /// Loading the XAML here creates the named hosts (ActionStripHost, GridHost, InfoStripHost and
    /// the others) that every later method writes into.
    /// </summary>
    public MainDisplayView()
    {
        InitializeComponent();
    }

    /// <summary>The help dock panel on the right of the grid host.</summary>
    public Border HelpDock => HelpDockPanel;

    /// <summary>The title text of the help dock.</summary>
    public TextBlock HelpTitle => HelpDockTitle;

    /// <summary>The content panel of the help dock.</summary>
    public StackPanel HelpContent => HelpDockContent;

    /// <summary>
    /// Replaces the grid host's content with the given control. Pass null to leave the grid host empty.
    /// </summary>
    public void SetContentOverride(Control? content)
    {
        // Only stored; nothing changes on screen until the next Refresh runs Rebuild.
        _contentOverride = content;
    }

    public void SetWelvalixSession(WELVALIX.App.Welvalix.WelvalixSession? session)
    {
        // Only stored; the strips and the ribbon readout read it at the next Refresh.
        _session = session;
    }

    public void SetLayoutChangedCallback(Action<Experiment> onChanged)
    {
        _onLayoutChanged = onChanged;
    }

    /// <param name="descriptorLookup">
    /// Optional registry lookup so the view can ask each pinned instrument's
    /// descriptor for its <see cref="RecordingCapabilityDef"/> and aggregate
    /// per-session run / pause / stop visibility across all pinned
    /// instruments. Null shows all three.
    /// </param>
    public void Refresh(Experiment experiment, IBus bus,
        Func<string, InstrumentDescriptor?>? descriptorLookup = null,
        Func<string, IReadOnlyDictionary<string, object?>?>? snapshotLookup = null,
        Func<string, Bitmap?>? dutIconLookup = null,
        Func<string, Bitmap?>? dutIconLookupSelected = null,
        MultiTraceBufferStore? bufferStore = null)
    {
        // Every call replaces all the lookups, so an argument left out becomes null rather than
        // keeping its earlier value.
        _experiment = experiment;
        _bus        = bus;
        _descriptorLookup = descriptorLookup;
        _snapshotLookup   = snapshotLookup;
        _dutIconLookup    = dutIconLookup;
        _dutIconLookupSelected = dutIconLookupSelected;
        _bufferStore      = bufferStore;
        Rebuild();
    }

    private void Rebuild()
    {
        // The action strip is built first and also on its own later, each time the compact flag
        // changes.
        RebuildActionStrip();

        // Re-render the action strip whenever the compact flag changes.
        // Subscribed once, so subsequent Refreshes don't add handlers.
        if (!_compactStripSubscribed)
        {
            _compactStripSubscribed = true;
            // Posting to the UI thread defers the rebuild, so it runs on the dispatcher whichever
            // thread raises Changed.
            _compactStripHandler ??= () =>
                Avalonia.Threading.Dispatcher.UIThread.Post(RebuildActionStrip);
            WELVALIX.App.Views.Welvalix.WelvalixCompactStripStore.Instance.Changed += _compactStripHandler;
        }

        RebuildInfoStrip();

        // The readout is created once and then kept: a later Refresh with a null session does not
        // remove it.
        if (_session != null && RibbonReadoutHost.Content == null)
        {
            RibbonReadoutHost.Content = new WELVALIX.App.Views.Welvalix.WelvalixRibbonReadout();
        }

        // Clearing the children and both definition collections on every rebuild detaches an
        // earlier override before it, or nothing, is added again.
        GridHost.Children.Clear();
        GridHost.RowDefinitions.Clear();
        GridHost.ColumnDefinitions.Clear();

        if (_contentOverride != null)
        {
            // A single 1-star row and column make the override fill the whole grid host.
            GridHost.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            GridHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            Grid.SetRow(_contentOverride, 0);
            Grid.SetColumn(_contentOverride, 0);
            GridHost.Children.Add(_contentOverride);
            return;
        }

    }

    /// <summary>Builds the Settings / Help / logo strip on the right of the toolbar.</summary>
    public void WireTopRightToolbar(Action onSettings, Action onHelp, Action onColours, Action onLogo, Action onBadge)
    {
        // Clearing first means that calling this again replaces the three buttons instead of
        // adding more.
        TopRightHost.Children.Clear();
        TopRightHost.ClipToBounds = false;
        TopRightHost.Children.Add(BuildTopRightButton("Settings", "avares://WELVALIX26.App/Assets/Icons/settings.png", onSettings, "Settings dialog."));
        // The help button is kept so that SetHelpActive can restyle it when the dock opens or
        // closes.
        var helpBtn = BuildTopRightButton("Help", "avares://WELVALIX26.App/Assets/Icons/help.png", onHelp, "Open the in-app help dock.");
        _helpButton = helpBtn;
        // BuildTopRightButton's content is a StackPanel holding an Image and a TextBlock; both are
        // captured here so SetHelpActive can recolour them.
        if (helpBtn.Content is StackPanel helpSp)
        {
            foreach (var child in helpSp.Children)
            {
                if (child is Image helpImg) _helpImage = helpImg;
                else if (child is TextBlock helpTxt) _helpText = helpTxt;
            }
        }
        TopRightHost.Children.Add(helpBtn);
        // The logo button is built last so that it sits at the far right of the strip. Building it
        // also assigns _logoBadge, which UpdateLogoBadge needs.
        TopRightHost.Children.Add(BuildLogoButton(onLogo, onBadge));
        // Start the notification watcher so the badge state reflects real events
        // regardless of where the NotificationDock view has been displayed.
        if (_notifChangedHandler == null)
        {
            // The null check keeps one handler across repeated calls. OnDetachedFromVisualTree
            // clears it, so a later call subscribes again.
            _notifChangedHandler = () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateLogoBadge);
            WELVALIX.Core.UI.NotificationService.Instance.Changed += _notifChangedHandler;
        }
        // Runs once right away, so the badge shows the current unread count without waiting for
        // the next Changed event.
        UpdateLogoBadge();
    }

    private System.Action? _notifChangedHandler;

    private void UpdateLogoBadge()
    {
        // The badge exists only after BuildLogoButton has run, so earlier notifications are
        // ignored here.
        if (_logoBadge == null) return;
        var svc = WELVALIX.Core.UI.NotificationService.Instance;
        int unread = svc.UnreadCount;
        // NotificationBadge.Visible decides whether the badge shows. The colour and text are set
        // only when unread is above zero; at zero they keep their last values.
        _logoBadge.IsVisible = WELVALIX.Core.UI.NotificationBadge.Visible(unread);
        if (unread > 0)
        {
            // The badge colour follows the service's highest severity, parsed from the hex string
            // that NotificationBadge.ColourHex returns.
            _logoBadge.Background = new SolidColorBrush(Color.Parse(WELVALIX.Core.UI.NotificationBadge.ColourHex(svc.HighestSeverity)));
            if (_logoBadgeText != null)
                _logoBadgeText.Text = WELVALIX.Core.UI.NotificationBadge.Text(unread);
        }
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (_compactStripHandler != null && !_compactStripSubscribed)
        {
            _compactStripSubscribed = true;
            WELVALIX.App.Views.Welvalix.WelvalixCompactStripStore.Instance.Changed += _compactStripHandler;
            RebuildActionStrip();
        }
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (_compactStripHandler != null && _compactStripSubscribed)
        {
            WELVALIX.App.Views.Welvalix.WelvalixCompactStripStore.Instance.Changed -= _compactStripHandler;
            _compactStripSubscribed = false;
        }
        // Unsubscribing and clearing the field lets a later WireTopRightToolbar subscribe again
        // when the view is reattached.
        if (_notifChangedHandler != null)
        {
            WELVALIX.Core.UI.NotificationService.Instance.Changed -= _notifChangedHandler;
            _notifChangedHandler = null;
        }
    }

    /// <summary>Highlight toggle for the Help button. Inverted look while the dock is open.</summary>
    public void SetHelpActive(bool active)
    {
        // The null checks cover calls made before WireTopRightToolbar has assigned the help
        // controls.
        if (_helpButton != null)
        {
            // Active gives a white button. Inactive gives back the ribbon background that
            // BuildTopRightButton set.
            _helpButton.Background = active ? new SolidColorBrush(Color.Parse("#FFFFFF"))
                                            : Theming.PillPalette.Brush("colourRibbonBg");
        }
        if (_helpImage != null)
        {
            // Active loads help.png recoloured white-to-black (inverted) to contrast with the
            // white background. Inactive tints it white, as the other toolbar icons are. A null
            // result leaves the current image in place.
            var b = active
                ? WELVALIX.App.Controls.IconRecolor.LoadAndRecolorChromeIconInverted("help.png", new SkiaSharp.SKColor(255, 255, 255), new SkiaSharp.SKColor(0, 0, 0))
                : WELVALIX.App.Controls.IconRecolor.LoadAndRecolorChromeIcon("help.png", new SkiaSharp.SKColor(255, 255, 255));
            if (b != null) _helpImage.Source = b;
        }
        if (_helpText != null)
        {
            // Inactive grey #9A9A9A matches the label colour BuildTopRightButton uses, so closing
            // the dock restores the original look.
            _helpText.Foreground = new SolidColorBrush(active ? Color.Parse("#000000") : Color.Parse("#9A9A9A"));
        }
    }

    private static Button BuildTopRightButton(string label, string iconPath, Action onClick, string tooltip)
    {
        var tinted = WELVALIX.App.Controls.IconRecolor.LoadAndRecolorChromeIcon(System.IO.Path.GetFileName(new Uri(iconPath).LocalPath), new SkiaSharp.SKColor(255, 255, 255));
        // If the white tint can't be made, the untinted asset is loaded straight from the full
        // avares URI.
        var img = new Image { Width = 72, Height = 48, Stretch = Stretch.Uniform,
                              Source = tinted ?? new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri(iconPath))) };
        var tb = new TextBlock { Text = label, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                                 Foreground = new SolidColorBrush(Color.Parse("#9A9A9A")) };
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2,
                                     HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(img);
        stack.Children.Add(tb);
        var btn = new Button
        {
            // Width to content, padding for breathing room, larger icon.
            MinWidth = 76,
            Height   = 72,
            Background = Theming.PillPalette.Brush("colourRibbonBg"),
            BorderThickness = new Avalonia.Thickness(0),
            Padding         = new Avalonia.Thickness(2, 0),
            CornerRadius    = new Avalonia.CornerRadius(0),
            Content         = stack,
        };
        // The "toolbar" style class lets theme styles target these buttons.
        btn.Classes.Add("toolbar");
        ToolTip.SetTip(btn, tooltip);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private static Button BuildColoursButton(Action onClick)
    {
        // Shows a fixed gradient swatch in place of an icon, the same 72 by 48 size as the other
        // toolbar icons.
        var swatch = new Border
        {
            Width = 72, Height = 48, CornerRadius = new Avalonia.CornerRadius(2),
            Background = new LinearGradientBrush
            {
                StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                EndPoint   = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#FF4444"), 0.00),   // red
                    new GradientStop(Color.Parse("#FFFF00"), 0.30),   // amber
                    new GradientStop(Color.Parse("#00CC00"), 0.55),   // green
                    new GradientStop(Color.Parse("#4A90B8"), 0.80),   // calm blue
                    new GradientStop(Color.Parse("#FFFFFF"), 1.00),   // white
                }
            }
        };
        var label = new TextBlock { Text = "Colours", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                                    Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")) };
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2,
                                     HorizontalAlignment = HorizontalAlignment.Center,
                                     VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(swatch);
        stack.Children.Add(label);
        var btn = new Button
        {
            MinWidth = 76,
            Height  = 72,
            Background = Theming.PillPalette.Brush("colourRibbonBg"),
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(2, 0),
            CornerRadius = new Avalonia.CornerRadius(0),
            Content = stack,
        };
        btn.Classes.Add("toolbar");
        ToolTip.SetTip(btn, "Edit any named colour in the app. Live + persistent.");
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Assigned by WireTopRightToolbar and read only by SetHelpActive.
    /// </summary>
    private Button _helpButton = null!;
    private Image  _helpImage  = null!;
    private TextBlock _helpText = null!;
    /// <summary>
    /// Assigned by BuildLogoButton; UpdateLogoBadge returns early while the badge is still null.
    /// </summary>
    private Border? _logoBadge;
    private TextBlock? _logoBadgeText;

    private Button BuildLogoButton(Action onClick, Action onBadge)
    {
        // Two-tone recolour of the logo: the text colour and the plus-sign
        // colour are read from the theme palette, with fallbacks when the
        // theme doesn't carry the keys.
        var recolourText = WELVALIX.App.Controls.IconRecolor.GetSKColorFromResource(
            "colourLogoText", new SkiaSharp.SKColor(255, 255, 255));

        // Each colour falls back to the given default when the theme has no resource with that
        // key.
        var recolourPlus = WELVALIX.App.Controls.IconRecolor.GetSKColorFromResource(
            "colourLogoPlus", new SkiaSharp.SKColor(21, 155, 215));

        // The two source colours give the logo's text and plus-sign pixels, which are replaced by
        // the themed colours. A null result falls back to logo_long.png unrecoloured.
        var themedLogo = WELVALIX.App.Controls.IconRecolor.LoadTwoToneLogo(
            "logo_web.png",
            new SkiaSharp.SKColor(35, 31, 32),   // source text colour
            recolourText,
            new SkiaSharp.SKColor(21, 155, 215),              // source plus colour
            recolourPlus);
        var img = new Image { Height = 36, Stretch = Stretch.Uniform,
                              Source = themedLogo ?? new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://WELVALIX26.App/Assets/Icons/logo_long.png"))) };
        // High-quality interpolation keeps the logo smooth when it is scaled down to the 36 pixel
        // height.
        RenderOptions.SetBitmapInterpolationMode(img, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        _logoBadgeText = new TextBlock
        {
            FontSize            = 10,
            FontWeight          = Avalonia.Media.FontWeight.Bold,
            Foreground          = Avalonia.Media.Brushes.White,
            TextAlignment       = Avalonia.Media.TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment   = VerticalAlignment.Center,
            Padding             = new Avalonia.Thickness(0),
        };
        // A CornerRadius of half the 16 pixel size makes the badge round. The negative top margin
        // lifts it above the logo, which is why the overlay, the button and TopRightHost all turn
        // off clipping.
        _logoBadge = new Border
        {
            Name                = "LogoBadge",
            // The notification count pill — 16x16 circular, anchored to
            // the top-left of the logo button. Hidden until something
            // happens; clicking it opens the dock.
            IsVisible           = false,
            Width               = 16,
            Height              = 16,
            CornerRadius        = new Avalonia.CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment   = VerticalAlignment.Top,
            Margin              = new Avalonia.Thickness(-1, -10, 0, 0),
            Cursor              = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Child               = _logoBadgeText,
        };
        // Marking the press handled stops the logo button from also acting on it, so a badge click
        // runs onBadge and not onClick.
        _logoBadge.PointerPressed += (_, e) => { onBadge(); e.Handled = true; };

        // The logo and badge share one grid cell, so the badge is laid over the logo's top-left
        // corner.
        var overlay = new Grid { ClipToBounds = false };
        overlay.Children.Add(img);
        overlay.Children.Add(_logoBadge);

        var btn = new Button
        {
            MinWidth = 150,
            Background = Theming.PillPalette.Brush("colourRibbonBg"),
            BorderThickness = new Avalonia.Thickness(0),
            Padding = new Avalonia.Thickness(8, 0),
            CornerRadius = new Avalonia.CornerRadius(0),
            Content = overlay,
            // Let the logo and badge draw beyond the button's bounds.
            ClipToBounds = false,
        };
        btn.Classes.Add("toolbar");
        ToolTip.SetTip(btn, "Visit www.vendor.example (right-click for app options).");
        btn.Click += (_, _) => onClick();
        return btn;
    }

    private void RebuildActionStrip()
    {
        // The host is cleared before the early returns, so a missing strip, a missing slot list or
        // a missing bus leaves the strip empty rather than stale.
        ActionStripHost.Children.Clear();
        var strip = _experiment?.Workspace?.ActionStrip;
        if (strip?.Slots is null) return;
        if (_bus is null) return;

        var visibility = ComputeSystemRpsVisibility();
        // _experiment can't be null here, because strip was read from it.
        var directory  = _experiment!.PillDirectory;

        // Rendered pills together with their module id, so group breaks can
        // insert a vertical divider. Empty / dangling-id slots render as nothing.
        var rendered = new List<(string ModuleId, Control View)>();

        // Snapshot the global compact flag once per rebuild; flipping it
        // re-runs this method via the WelvalixCompactStripStore.Changed hook.
        bool compact = WELVALIX.App.Views.Welvalix.WelvalixCompactStripStore.Instance.Compact;

        // At most one consolidated File menu pill per strip; whichever file
        // slot appears first wins, later ones render nothing.
        bool fileMenuEmitted = false;

        foreach (var slot in strip.Slots)
        {
            if (string.IsNullOrEmpty(slot)) continue;
            // Slot ids that are not in the PillDirectory, or that map to a null record, render
            // nothing and take no place in the strip.
            if (!directory.TryGet(slot, out var record) || record is null) continue;

            Control? view;
            // When compact, the open / new test and unit slots merge into a
            // File menu pill (one per strip).
            if (compact && (record.ModuleId == "welvalix.open-test"
                       || record.ModuleId == "welvalix.new-test"
                       || record.ModuleId == "welvalix.uut-open"
                       || record.ModuleId == "welvalix.uut-new"))
            {
                // Example: with compact on and slots [open-test, new-test, run], open-test adds
                // one file menu pill with its own instrument id, new-test adds nothing, and run
                // adds a record pill if ShowRun is true.
                if (!fileMenuEmitted)
                {
                    // The id "welvalix.file-menu" is recorded with the pill, so the group-break check
                    // below tests that id and not the merged slot's id.
                    rendered.Add(("welvalix.file-menu",
                                  new WELVALIX.App.Views.Welvalix.WelvalixFileMenuPill(record.InstrumentId)));
                    fileMenuEmitted = true;
                }
                continue;
            }

            // If a run, pause or stop guard is false, the arm falls through to the default and
            // gives null. Module ids not listed also give null, so those slots are dropped.
            view = record.ModuleId switch
            {
                // Run / pause / stop render only when the aggregated
                // instrument capabilities allow them.
                "epic.run"   when  visibility.ShowRun   => new SystemRpsPill(RpsKind.Run, _bus),
                "epic.pause" when  visibility.ShowPause => new SystemRpsPill(RpsKind.Pause,  _bus),
                "epic.stop"  when  visibility.ShowStop  => new SystemRpsPill(RpsKind.Stop,   _bus),
                // The connect slot expands into one connect pill per pinned
                // instrument (or a single session connect pill).
                "epic.connect"     => RenderPerInstrumentConnectPills(),
                "welvalix.open-test"    => new WELVALIX.App.Views.Welvalix.WelvalixOpenTestPill(record.InstrumentId),
                "welvalix.new-test"     => new WELVALIX.App.Views.Welvalix.WelvalixNewTestPill(record.InstrumentId),
                "welvalix.uut-new"      => new WELVALIX.App.Views.Welvalix.WelvalixNewUutPill(record.InstrumentId),
                "welvalix.uut-open"     => new WELVALIX.App.Views.Welvalix.WelvalixOpenUutPill(record.InstrumentId),
                "welvalix.uut-update"   => new WELVALIX.App.Views.Welvalix.WelvalixUpdateFromPlanPill(record.InstrumentId),
                "welvalix.mode"         => new WELVALIX.App.Views.Welvalix.WelvalixModeTestPill(record.InstrumentId),
                "welvalix.mode-author"  => new WELVALIX.App.Views.Welvalix.WelvalixModeAuthorPill(record.InstrumentId, _session),
                "welvalix.prev-pin"     => new WELVALIX.App.Views.Welvalix.WelvalixPrevPinPill(record.InstrumentId),
                "welvalix.basic"        => new WELVALIX.App.Views.Welvalix.WelvalixBasicModePill(record.InstrumentId),
                "welvalix.compare"      => new WELVALIX.App.Views.Welvalix.WelvalixComparePill(record.InstrumentId),
                "welvalix.auto-freeze"  => new WELVALIX.App.Views.Welvalix.WelvalixAutoFreezePill(record.InstrumentId),
                _ => (Control?)null,
            };

            // Only pills that actually render are kept, so a dropped slot can never leave a
            // doubled divider.
            if (view is not null)
                rendered.Add((record.ModuleId, view));
        }

        // A divider goes after a pill only when another pill follows and GroupBreakAfter is true
        // for its module id, so the strip never ends in a divider.
        for (int i = 0; i < rendered.Count; i++)
        {
            ActionStripHost.Children.Add(rendered[i].View);
            if (i == rendered.Count - 1) continue;
            if (WelvalixActionStripLayout.GroupBreakAfter(rendered[i].ModuleId))
                ActionStripHost.Children.Add(MakeStripDivider());
        }
    }

    /// <summary>A 1px vertical hairline divider used to space top-level layout groups apart.</summary>
    private static Control MakeStripDivider()
        => new Border
        {
            Width = 1,
            Margin = new Avalonia.Thickness(0, 12, 0, 12),
            Background = Theming.PillPalette.Brush("colourPillEdgingInactive"),
            VerticalAlignment = VerticalAlignment.Stretch,
        };

    /// <summary>
    /// Looks up the descriptor for every pinned instrument and aggregates
    /// per-session visibility for run / pause / stop. When no lookup is wired
    /// or no instruments are pinned, every pill is shown.
    /// </summary>
    private SystemRecordingCapability.Visibility ComputeSystemRpsVisibility()
    {
        // With no lookup wired or no pinned instruments, all three pills show.
        if (_descriptorLookup is null || _experiment?.Instruments is null || _experiment.Instruments.Count == 0)
            return new SystemRecordingCapability.Visibility(true, true, true);

        // The list is sized to the instrument count as an upper bound. Instruments with empty ids,
        // or with no descriptor found, add nothing.
        var caps = new List<RecordingCapabilityDef>(_experiment.Instruments.Count);
        foreach (var inst in _experiment.Instruments)
        {
            if (string.IsNullOrEmpty(inst.Id)) continue;
            var d = _descriptorLookup(inst.Id);
            if (d is not null) caps.Add(d.RecordingCapability);
        }
        // If lookup gave us nothing (e.g. registry empty during bootstrap),
        // err on showing all three rather than blanking the strip.
        if (caps.Count == 0) return new SystemRecordingCapability.Visibility(true, true, true);
        // How the capabilities combine into one visibility is decided by
        // SystemRecordingCapability.Aggregate.
        return SystemRecordingCapability.Aggregate(caps);
    }

    /// <summary>
    /// With a session, emits a single session connect pill. Otherwise iterates
    /// the experiment's pinned instruments and emits one
    /// WelvalixInstrumentConnectPill per instrument, each carrying its instrument id
    /// and the snapshot lookup.
    /// </summary>
    private Control RenderPerInstrumentConnectPills()
    {
        // A panel is always returned, even an empty one, so the connect slot always counts as a
        // rendered pill in the action strip.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

        if (_session != null)
        {
            // With a session, one session-wide connect pill stands in for all the per-instrument
            // pills.
            sp.Children.Add(new Welvalix.WelvalixConnectPill(_session));
            return sp;
        }

        var instruments = _experiment?.Instruments;
        if (instruments is null || instruments.Count == 0) return sp;

        foreach (var inst in instruments)
        {
            if (string.IsNullOrEmpty(inst.Id)) continue;
            // _bus is non-null here, because this method is reached only from RebuildActionStrip
            // after its bus check.
            sp.Children.Add(new SystemPills.WelvalixInstrumentConnectPill(
                inst.Id, _bus!, _snapshotLookup));
        }
        return sp;
    }

    private void RebuildInfoStrip()
    {
        // As with the action strip, the host is cleared before any early return.
        InfoStripHost.Children.Clear();
        var strip = _experiment?.Workspace?.InfoStrip;
        if (strip?.Slots is null) return;
        if (_bus is null) return;

        var directory = _experiment!.PillDirectory;
        // Tracks whether a pill has been added yet, so that dividers go only between pills and
        // never before the first.
        bool first = true;

        foreach (var slot in strip.Slots)
        {
            if (string.IsNullOrEmpty(slot)) continue;
            if (!directory.TryGet(slot, out var record) || record is null) continue;

            // Comms and connected-units render only with a session. Cal-status uses the session
            // pill when a session exists and the bus-backed CalStatusPill when it doesn't. The
            // _bus check always holds here, after the early return above.
            Control? view = record.ModuleId switch
            {
                "epic.comms" when _session != null => new WELVALIX.App.Views.Welvalix.WelvalixCommsPill(_session),
                "epic.connected-units" when _session != null => new WELVALIX.App.Views.Welvalix.WelvalixConnectedUnitsPill(_session),
                "welvalix.plan-name"    => new WELVALIX.App.Views.Welvalix.WelvalixPlanNamePill(record.InstrumentId),
                "welvalix.serial"       => new WELVALIX.App.Views.Welvalix.WelvalixSerialPill(record.InstrumentId),
                "welvalix.uut-name"     => new WELVALIX.App.Views.Welvalix.WelvalixUutNamePill(record.InstrumentId),
                "welvalix.cal-status" when _session != null => new WELVALIX.App.Views.Welvalix.WelvalixCalStatusPill(_session),
                "welvalix.cal-status" when _session == null && _bus != null => new CalStatusPill(record.InstrumentId, _bus),
                _ => null,
            };

            if (view is not null)
            {
                // The divider colour comes from the application's colourBackdrop resource, or
                // #363636 when that resource is missing.
                if (!first)
                    InfoStripHost.Children.Add(new Border
                    {
                        Width = 1,
                        BorderThickness = new Avalonia.Thickness(0),
                        Background = (Avalonia.Application.Current?.Resources.TryGetValue("colourBackdrop", out var backdrop) == true
                                        ? backdrop as Avalonia.Media.IBrush : null)
                                     ?? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#363636")),
                        Margin = new Avalonia.Thickness(0, 4)
                    });
                InfoStripHost.Children.Add(view);
                // This is reset only after a pill is actually added, so slots that render nothing
                // never cause a divider.
                first = false;
            }
        }
    }
}
