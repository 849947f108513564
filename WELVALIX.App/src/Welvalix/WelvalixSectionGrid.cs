/*
 * Builds the instrument's workspace from twelve framed sections that are created once in the
 * constructor. Whenever the workspace mode changes, or the recent-compares list changes while in
 * Basic, those sections are moved into a freshly built grid tree. Rebuild first captures the
 * outgoing mode's splitter sizes from the grids registered by name during building, then builds
 * the new tree and re-applies the new mode's saved sizes and Signature Generator orientation.
 * These per-mode banks are read from the settings file once at construction and written back after
 * every splitter drag, orientation flip and detach. Manual Test shares Auto Test's stored state
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.App.Views.Welvalix;
using WELVALIX.Core;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Welvalix;

/// <summary>WELVALIX tab body: a grid of framed sections that rearranges when the
/// workspace mode changes. Each mode has its own arrangement, and the splitter
/// positions of each mode are remembered separately.</summary>
public sealed class WelvalixSectionGrid : UserControl
{
    /// <summary>
    /// Splitter thickness; Stack and Pair also size their fixed gap rows and columns with it, so
    /// each splitter exactly fills its gap.
    /// </summary>
    private const double SplitPx = 4;

    /// <summary>
    /// Compared case-insensitively with the id raised by the mode store, so only this instrument's
    /// mode changes rebuild this panel.
    /// </summary>
    private readonly string _instrumentId;
    private static IBrush SplitterBrush => PillPalette.Brush("colourRibbonBg");

    /// <summary>
    /// Section frames built once and reused by every mode; a control can have only one parent,
    /// which is why Rebuild detaches all of them before building.
    /// </summary>
    private readonly Control _viScope, _sigGen, _editPoints, _editExisting,
        _pcbImage, _pcbNav, _miniScopes, _testTree,
        _failedTests, _examples, _basicReadout, _compareHistory;
    /// <summary>
    /// Both handlers are kept in fields so the detach handler can unsubscribe the exact delegate
    /// instances it subscribed.
    /// </summary>
    private Action<string>? _onModeChanged;
    private Action? _onRecentComparesChanged;
    /// <summary>
    /// Mode of the tree now shown; null until the first Rebuild, and during a Rebuild it still
    /// names the outgoing mode until the final step.
    /// </summary>
    private WelvalixWorkspaceMode? _currentMode;
    /// <summary>The Signature Generator section body, kept to read and set its orientation.</summary>
    private readonly WelvalixSignatureGenPill _sigGenPill;
    /// <summary>Layout key for a mode: Manual Test shares Auto Test's saved layout.</summary>
    private static WelvalixWorkspaceMode GeometryKey(WelvalixWorkspaceMode mode)
        => mode == WelvalixWorkspaceMode.ManualTest ? WelvalixWorkspaceMode.AutoTest : mode;

    /// <summary>Default Signature Generator orientation per mode, used when a mode has no saved choice:
    /// rows for Basic and the enum's default mode, columns for all other modes.</summary>
    internal static bool DefaultSigGenColumns(WelvalixWorkspaceMode mode)
        => mode != default(WelvalixWorkspaceMode) && mode != WelvalixWorkspaceMode.Basic;

    /// <summary>Named-grid registry for the current mode's layout, filled as it is built.</summary>
    private readonly Dictionary<string, Grid> _currentGrids = new();
    /// <summary>Captured grid geometry per mode: mode → grid key → (column widths, row heights).
    /// Persisted to system_settings.json, so the chosen layout survives an app restart.</summary>
    private readonly Dictionary<WelvalixWorkspaceMode,
        Dictionary<string, GridGeo>> _geometry = new();
    /// <summary>Signature Generator orientation per mode (true = columns).</summary>
    private readonly Dictionary<WelvalixWorkspaceMode, bool> _sigGenColumns = new();
    /// <summary>A grid's column widths and row heights.</summary>
    private readonly record struct GridGeo(GridLength[] Cols, GridLength[] Rows);

    public WelvalixSectionGrid(string instrumentId, WelvalixSession session)
    {
        _instrumentId = instrumentId;

        string id = instrumentId;
        _viScope   = Section("VI Scope", "colourBannerGeneric", "signature-interpretation",
                              Clip(new WelvalixViScopePill(id, session)));
        // The pill receives OnSigGenLayoutChanged as a callback, which routes orientation choices
        // into the per-mode bank and the settings file.
        _sigGenPill = new WelvalixSignatureGenPill(id, session, false, OnSigGenLayoutChanged);
        _sigGen     = Section("Signature Generator", "colourBannerGeneric", "signal-controls", _sigGenPill);
        _editPoints = Section("New Test Points", "colourBannerGeneric", "test-plans",
                              new WelvalixEditTestpointsPill(id));
        _editExisting = Section("Edit Test Points", "colourBannerGeneric", "test-plans",
                              new WelvalixEditPointsPill(id));
        _pcbImage   = Section("PCB Image", "colourBannerGeneric", "pcb-image",
                              new WelvalixPcbImagePill(id));
        _pcbNav     = Section("PCB Navigator", "colourBannerGeneric", "pcb-navigator",
                              new WelvalixPcbNavigatorPill(id));
        _miniScopes = Section("Mini Scopes", "colourBannerGeneric", "signature-interpretation",
                              new WelvalixMiniScopesPill(id));
        _testTree   = Section("Test Points", "colourBannerGeneric", "test-plans",
                              new WelvalixTestTreePill(id));
        _failedTests = Section("Failed Tests", "colourBannerGeneric", "troubleshooting",
                              new WelvalixBadTestTreePill(id));
        _examples   = Section("Reference Signatures", "colourBannerGeneric", "reference-signatures",
                              new WelvalixBasicExamplesView());
        _basicReadout = Section("Component Parameters", "colourBannerGeneric", "component-parameters",
                              new WelvalixBasicReadoutView(id, session));
        _compareHistory = Section("Recent Compares", "colourBannerGeneric", "recent-compares",
                              new WelvalixCompareHistoryView());

        // Must come before the first Rebuild, because Rebuild applies whatever banks exist for the
        // starting mode.
        LoadGeometryFromDisk();  // last chosen layout, across app restarts

        WelvalixWorkspaceMode mode = WelvalixWorkspaceModeStore.Instance.Get(id);
        Rebuild(mode);
        WelvalixHelpContextStore.Instance.Push(WelvalixModeHelpAnchor.For(mode));
        // The store's Changed event carries an instrument id; events for other instruments return
        // at once.
        _onModeChanged = changedId =>
        {
            if (!string.Equals(changedId, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Post queues the rebuild on the UI thread; the mode is re-read inside the queued
            // action, so if several changes queue up, each uses the latest stored mode.
            Dispatcher.UIThread.Post(() =>
            {
                WelvalixWorkspaceMode m = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
                Rebuild(m);
                WelvalixHelpContextStore.Instance.Push(WelvalixModeHelpAnchor.For(m));
            });
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
        // Only the Basic layout contains Recent Compares, so other modes ignore this event.
        // Rebuilding Basic into Basic captures its current sizes first, then rebuilds the left
        // stack with or without the compare section.
        _onRecentComparesChanged = () =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_currentMode == WelvalixWorkspaceMode.Basic)
                    Rebuild(WelvalixWorkspaceMode.Basic);
            });
        };
        WelvalixRecentComparesStore.Instance.Changed += _onRecentComparesChanged;
        DetachedFromVisualTree += (_, _) =>
        {
            // Capture the live splitter positions and save them before the layout goes away.
            PersistLayout();
            // Each handler is kept after removal, so a later attach can subscribe it again;
            // removing a handler that is not subscribed does nothing.
            if (_onModeChanged != null)
            {
                WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            }
            if (_onRecentComparesChanged != null)
            {
                WelvalixRecentComparesStore.Instance.Changed -= _onRecentComparesChanged;
            }
        };
        AttachedToVisualTree += (_, _) =>
        {
            // Removing first keeps a single subscription when the constructor already added it.
            if (_onModeChanged != null)
            {
                WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
                WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
            }
            if (_onRecentComparesChanged != null)
            {
                WelvalixRecentComparesStore.Instance.Changed -= _onRecentComparesChanged;
                WelvalixRecentComparesStore.Instance.Changed += _onRecentComparesChanged;
            }
        };
    }

    private void Rebuild(WelvalixWorkspaceMode mode)
    {
        // Capture has to run before _currentGrids is cleared, because that registry is the only
        // link to the outgoing mode's grids.
        if (_currentMode is { } prev) CaptureGeometry(prev);
        DetachAll();
        _currentGrids.Clear();
        Control root = mode switch
        {
            WelvalixWorkspaceMode.Edit    => BuildEdit(),
            WelvalixWorkspaceMode.Capture => BuildCapture(),
            WelvalixWorkspaceMode.Basic   => BuildBasic(),
            _                        => BuildTest(),   // Auto Test, Manual Test and any other mode
        };
        // Geometry is applied only after the tree is built, since ApplyGeometry reaches just the
        // grids registered during the build.
        Content = root;
        ApplyGeometry(mode);
        ApplySigGenOrientation(mode);
        _currentMode = mode;
    }

    // Edit mode: PCB image over navigator on the left (2*), the new and
    // existing test-point editors stacked in the centre, the test tree right.
    // Columns: 2*(image,navigator stacked) | splitter | editors | splitter | tree.
    private Control BuildEdit()
    {
        // Banks are kept per mode, so keys only need to be unique within one mode; Capture and
        // Test both use "left", "middle", "pair" and "root" without clashing.
        Grid left = Reg("ed-left", Stack(_pcbImage, _pcbNav));
        Grid mid = Reg("ed-mid", Stack(_editPoints, _editExisting));
        Grid root = Reg("ed-root", new Grid { ColumnDefinitions = new ColumnDefinitions("2*,Auto,*,Auto,*") });
        AddAt(root, left, 0);
        root.Children.Add(VSplit(1));
        AddAt(root, mid, 2);
        root.Children.Add(VSplit(3));
        AddAt(root, _testTree, 4);
        return root;
    }

    // Basic mode: two columns - VI Scope, Signature Generator, component
    // parameters and (when shown) recent compares stacked on the left,
    // reference signatures on the right.
    private Control BuildBasic()
    {
        // With compares shown, the left stack has four sections and so seven row definitions
        // (*,4,*,4,*,4,*); hidden, it has five. ApplyGeometry skips a saved row array of the other
        // length, so after a toggle these rows fall back to equal shares while the root's widths
        // still apply.
        var leftKids = WelvalixRecentComparesStore.Instance.Show
            ? new[] { _viScope, _sigGen, _basicReadout, _compareHistory }
            : new[] { _viScope, _sigGen, _basicReadout };
        Grid left = Reg("ba-left", Stack(leftKids));
        Control centre = _examples;
        Grid root = Reg("ba-root", new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") });
        AddAt(root, left, 0);
        root.Children.Add(VSplit(1));
        AddAt(root, centre, 2);
        return root;
    }

    // Capture mode: VI Scope over Signature Generator on the left (2*),
    // PCB image over the navigator|Mini Scopes pair in the middle (2*),
    // and the test tree on the right (*), without Failed Tests.
    private Control BuildCapture()
    {
        Grid left   = Reg("left",   Stack(_viScope, _sigGen));
        Grid middle = Reg("middle", Stack(_pcbImage,
                          Reg("pair", Pair(_pcbNav, _miniScopes))));
        // The tree goes straight into the root without a stack, so Capture has no "right" grid and
        // no row sizes for it.
        Control right = _testTree;

        Grid root = Reg("root", new Grid { ColumnDefinitions = new ColumnDefinitions("2*,Auto,2*,Auto,*") });
        AddAt(root, left, 0);
        root.Children.Add(VSplit(1));
        AddAt(root, middle, 2);
        root.Children.Add(VSplit(3));
        AddAt(root, right, 4);
        return root;
    }

    // Auto Test and Manual Test share this main-work arrangement.
    private Control BuildTest()
    {
        Grid left   = Reg("left",   Stack(_viScope, _sigGen));     // splitter inside stack
        Grid middle = Reg("middle", Stack(_pcbImage,
                          Reg("pair", Pair(_pcbNav, _miniScopes))));
        // Failed Tests appears only in this layout, under the test tree.
        Grid right  = Reg("right",  Stack(_testTree, _failedTests));

        Grid root = Reg("root", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,2*,Auto,*"),
        });
        AddAt(root, left, 0);
        root.Children.Add(VSplit(1));
        AddAt(root, middle, 2);
        root.Children.Add(VSplit(3));
        AddAt(root, right, 4);
        return root;
    }

    /// <summary>
    /// Registers the grid and returns it, so registration can wrap builder calls inline; a repeated
    /// key replaces the earlier grid.
    /// </summary>
    private Grid Reg(string key, Grid g) { _currentGrids[key] = g; return g; }

    private void CaptureGeometry(WelvalixWorkspaceMode mode)
    {
        // Worked case: capturing in Manual Test writes into the Auto Test bank, so a divider moved
        // in either mode shows up in the other.
        mode = GeometryKey(mode);
        // Orientation is stored even when no grid was registered, so the early return below cannot
        // drop it.
        _sigGenColumns[mode] = _sigGenPill.IsColumns;
        if (_currentGrids.Count == 0) return;
        // Entries are overwritten key by key; keys not built in this pass keep whatever the bank
        // already held from disk or earlier builds.
        if (!_geometry.TryGetValue(mode, out var bank)) _geometry[mode] = bank = new();
        foreach (var (key, g) in _currentGrids)
            bank[key] = new GridGeo(g.ColumnDefinitions.Select(c => c.Width).ToArray(),
                                    g.RowDefinitions.Select(r => r.Height).ToArray());
    }

    private void ApplyGeometry(WelvalixWorkspaceMode mode)
    {
        // Without a bank, the new grids keep the default star sizes their builder gave them.
        if (!_geometry.TryGetValue(GeometryKey(mode), out var bank)) return;
        foreach (var (key, g) in _currentGrids)
            if (bank.TryGetValue(key, out var geo))
            {
                // Arrays are applied only when their length matches. For example, a saved
                // five-entry root width array restores Test's five columns, but a saved seven-row
                // Basic left stack is ignored by the five-row stack.
                if (geo.Cols.Length == g.ColumnDefinitions.Count)
                    for (int i = 0; i < geo.Cols.Length; i++)
                        g.ColumnDefinitions[i].Width = geo.Cols[i];
                if (geo.Rows.Length == g.RowDefinitions.Count)
                    for (int i = 0; i < geo.Rows.Length; i++)
                        g.RowDefinitions[i].Height = geo.Rows[i];
            }
    }

    /// <summary>
    /// A saved choice wins; otherwise the mode's default applies. Manual Test gets columns either
    /// way, matching Auto Test's default.
    /// </summary>
    private void ApplySigGenOrientation(WelvalixWorkspaceMode mode)
        => _sigGenPill.SetColumns(_sigGenColumns.TryGetValue(GeometryKey(mode), out bool c)
            ? c
            : DefaultSigGenColumns(mode));

    /// <summary>
    /// Ignored before the first Rebuild, since there is no mode to file the choice under; otherwise
    /// the choice is stored and everything is written to disk.
    /// </summary>
    private void OnSigGenLayoutChanged(bool columns)
    {
        if (_currentMode is not { } mode) return;
        _sigGenColumns[GeometryKey(mode)] = columns;
        PersistLayout();
    }

    /// <summary>Save the live drag positions into the current mode's bank now,
    /// then persist every mode's layout to disk. Safe to call whenever
    /// the layout changed (a divider drag, a mode switch).</summary>
    public void PersistLayout()
    {
        // Capturing first means the file gets the live divider positions rather than those
        // captured at the last mode switch.
        if (_currentMode is { } mode) CaptureGeometry(mode);
        SaveGeometryToDisk();
    }

    // ===================== Layout persistence =====================

    /// <summary>The system settings file under the WELVALIX root, or null when no root is found.</summary>
    private static string? SettingsPath()
    {
        // The root is searched for from the application's base directory; with no root, layout is
        // neither loaded nor saved.
        var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        return root == null ? null
            : System.IO.Path.Combine(root, "settings", "system_settings.json");
    }

    private void LoadGeometryFromDisk()
    {
        try
        {
            string? path = SettingsPath();
            if (path == null || !System.IO.File.Exists(path)) return;
            // Each saved mode name is parsed back to the enum; names that match no member are
            // skipped.
            foreach (var (modeName, md) in SystemSettings.Load(path).Welvalix.LayoutByMode)
            {
                if (!Enum.TryParse(modeName, out WelvalixWorkspaceMode mode)) continue;
                var bank = new Dictionary<string, GridGeo>();
                foreach (var (key, gd) in md.Grids)
                    bank[key] = new GridGeo(gd.Cols.Select(WelvalixGridLengthCodec.Decode).ToArray(),
                                            gd.Rows.Select(WelvalixGridLengthCodec.Decode).ToArray());
                // The bank is replaced wholesale and filed under GeometryKey, so an entry saved
                // under Manual Test still lands in Auto Test.
                _geometry[GeometryKey(mode)] = bank;
                // Orientation is set only when the file holds a value; otherwise
                // ApplySigGenOrientation falls back to the mode default.
                if (md.SigGenColumns is { } cols) _sigGenColumns[GeometryKey(mode)] = cols;
            }
        }
        catch { /* best effort - bad settings leave the default proportions */ }
    }

    private void SaveGeometryToDisk()
    {
        try
        {
            string? path = SettingsPath();
            if (path == null) return;
            // Starts from the existing file's contents, so only LayoutByMode is replaced when it
            // is written back.
            var settings = System.IO.File.Exists(path)
                ? SystemSettings.Load(path) : new SystemSettings();
            // Creates the settings folder before the first save; the path was built by Combine, so
            // it always has a directory part.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var outModes = new Dictionary<string, WelvalixModeLayoutGeometry>();
            // The union writes a mode that has only an orientation choice, or only grid sizes; the
            // missing part is left empty or unset.
            foreach (var mode in _geometry.Keys.Union(_sigGenColumns.Keys))
            {
                var md = new WelvalixModeLayoutGeometry();
                if (_geometry.TryGetValue(mode, out var bank))
                    foreach (var (key, geo) in bank)
                        md.Grids[key] = new WelvalixGridGeometry
                        {
                            Cols = geo.Cols.Select(WelvalixGridLengthCodec.Encode).ToList(),
                            Rows = geo.Rows.Select(WelvalixGridLengthCodec.Encode).ToList(),
                        };
                if (_sigGenColumns.TryGetValue(mode, out bool sigGenColumns))
                    md.SigGenColumns = sigGenColumns;
                // Keyed by the enum name, which Enum.TryParse turns back into the mode on load.
                outModes[mode.ToString()] = md;
            }
            // Every save replaces the whole map, so the file always mirrors every mode held in
            // memory.
            settings.Welvalix.LayoutByMode = outModes;
            settings.Save(path);
        }
        catch { /* best effort */ }
    }

    private void DetachAll()
    {
        // Includes sections absent from the current layout; Detach does nothing for a control
        // whose parent is none of the handled kinds.
        foreach (Control c in new[] { _viScope, _sigGen, _editPoints, _editExisting,
                                      _pcbImage, _pcbNav, _miniScopes, _testTree,
                                      _failedTests, _examples, _basicReadout, _compareHistory })
            Detach(c);
    }
    private static void Detach(Control c)
    {
        // Each parent kind releases its child differently: panels through their Children
        // collection, decorators through Child, content controls through Content.
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case Decorator d: d.Child = null; break;
            case ContentControl cc: cc.Content = null; break;
        }
    }

    // --- chrome builders --------------------------------------------------

    /// <summary>Frames a section body under a coloured title banner. A press
    /// anywhere inside the frame points help at the section's anchor.</summary>
    private static Control Section(string title, string bannerBrushKey, string helpAnchor, Control body)
    {
        IBrush banner = PillPalette.Brush(bannerBrushKey);
        var header = new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The FontXS resource is used only when it holds a double; otherwise the TextBlock keeps
        // its default size.
        if (Application.Current?.Resources.TryGetValue("FontXS", out var fontXs) == true && fontXs is double fs) header.FontSize = fs;
        Control head = header;

        // Layout-capable sections wear a glyph in their heading: three bars,
        // stacked (rows) horizontal bars for a vertical stack, side-by-side
        // (columns) vertical bars for a horizontal pair. A click anywhere
        // on it flips the orientation.
        if (body is ILayoutToggleHost host)
        {
            // The transparent background makes the padded area hit-testable, so a click between
            // the bars still toggles.
            Border glyph = new()
            {
                Background = Brushes.Transparent, Padding = new Thickness(6, 0, 2, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Rebuilds the bars from host.IsColumns: columns gives three 2×14 vertical bars side
            // by side, rows gives three 14×2 horizontal bars stacked.
            void Draw()
            {
                var colsLayout = host.IsColumns;
                var bars = new StackPanel
                {
                    Orientation = colsLayout ? Orientation.Horizontal : Orientation.Vertical,
                    Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                for (int i = 0; i < 3; i++)
                    bars.Children.Add(new Border
                    {
                        Width  = colsLayout ? 2 : 14,
                        Height = colsLayout ? 14 : 2,
                        Background = Brushes.White,
                    });
                glyph.Child = bars;
            }
            Draw();
            // Redrawn on every LayoutChanged, so the glyph follows the host's state whatever
            // raised the change.
            host.LayoutChanged += Draw;
            ToolTip.SetTip(glyph,
                "Flip the V / R / F layout between stacked rows and side-by-side columns. "
              + "Each workspace mode remembers its own orientation.");
            // The press only asks the host to toggle; the redraw arrives through LayoutChanged.
            glyph.PointerPressed += (_, _) => host.ToggleLayout();
            var headGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(head, 0);
            Grid.SetColumn(glyph, 1);
            headGrid.Children.Add(head);
            headGrid.Children.Add(glyph);
            head = headGrid;
        }

        Control hdr = new Border
        {
            Background = banner, Padding = new Thickness(6, 2),
            Child = head,
        };
        // The header row sizes to the banner, and the body takes all remaining height.
        var stack = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(hdr, 0);
        Grid.SetRow(body, 1);
        stack.Children.Add(hdr);
        stack.Children.Add(body);

        var frame = new Border
        {
            Background = PillPalette.Brush("colourPanelBg"),
            BorderBrush = banner,
            BorderThickness = new Thickness(1),
            Child = stack,
        };
        // Tunnel routing runs this on the frame before any child sees the press, so the help
        // anchor updates even when the body handles the press itself.
        frame.AddHandler(PointerPressedEvent,
            new EventHandler<PointerPressedEventArgs>((_, _) => WelvalixHelpContextStore.Instance.Push(helpAnchor)),
            RoutingStrategies.Tunnel);
        return frame;
    }

    private static Control Clip(Control inner)
    {
        // ClipToBounds keeps the wrapped control's rendering within the border's bounds.
        return new Border { ClipToBounds = true, Child = inner };
    }

    /// <summary>Every section splitter saves the layout when a drag completes.</summary>
    private void PersistOnDrag(GridSplitter gs)
        => gs.DragCompleted += (_, _) => PersistLayout();

    /// <summary>Stacks children vertically in equal star rows with draggable
    /// 4px GridSplitters between them.</summary>
    private Grid Stack(params Control[] items)
    {
        // For three items, this yields five rows (*, 4px, *, 4px, *): items on rows 0, 2 and 4,
        // and splitters on rows 1 and 3.
        var g = new Grid();
        for (int i = 0; i < items.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            if (i < items.Length - 1)  // splitter gap after this slot
                g.RowDefinitions.Add(new RowDefinition(SplitPx, GridUnitType.Pixel));
        }
        for (int i = 0; i < items.Length; i++)
        {
            // Items take even rows and each splitter takes the odd row after its item; the row
            // definitions above must follow the same pattern.
            Grid.SetRow(items[i], i * 2);
            g.Children.Add(items[i]);
            if (i < items.Length - 1)
            {
                var splitter = new GridSplitter
                {
                    ResizeDirection = GridResizeDirection.Rows,
                    Height = SplitPx, MinHeight = SplitPx, Background = SplitterBrush,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                // Every splitter persists on drag completion, so a divider moved just before a
                // crash is already on disk.
                PersistOnDrag(splitter);
                Grid.SetRow(splitter, i * 2 + 1);
                g.Children.Add(splitter);
            }
        }
        return g;
    }
    /// <summary>Horizontal inner pair, same draggable 4px splitter semantics.</summary>
    private Grid Pair(params Control[] items)
    {
        // Same even/odd indexing as Stack, but over columns: two items give columns *, 4px, *.
        var g = new Grid();
        for (int i = 0; i < items.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            if (i < items.Length - 1)
                g.ColumnDefinitions.Add(new ColumnDefinition(SplitPx, GridUnitType.Pixel));
        }
        for (int i = 0; i < items.Length; i++)
        {
            Grid.SetColumn(items[i], i * 2);
            g.Children.Add(items[i]);
            if (i < items.Length - 1)
            {
                var splitter = new GridSplitter
                {
                    ResizeDirection = GridResizeDirection.Columns,
                    Width = SplitPx, MinWidth = SplitPx, Background = SplitterBrush,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                PersistOnDrag(splitter);
                Grid.SetColumn(splitter, i * 2 + 1);
                g.Children.Add(splitter);
            }
        }
        return g;
    }

    /// <summary>
    /// Places a control in a root grid column; rows are not set, so it occupies the grid's only
    /// row.
    /// </summary>
    private static void AddAt(Grid root, Control c, int col) { Grid.SetColumn(c, col); root.Children.Add(c); }
    /// <summary>Vertical splitter for a column of a root grid.</summary>
    private GridSplitter VSplit(int col)
    {
        // The caller must target one of the root's Auto columns (1 or 3 in these layouts); the
        // splitter's 4px width sets that column's size.
        var s = new GridSplitter
        {
            ResizeDirection = GridResizeDirection.Columns,
            Width = SplitPx, MinWidth = SplitPx, Background = SplitterBrush,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        PersistOnDrag(s);
        Grid.SetColumn(s, col);
        return s;
    }
}
