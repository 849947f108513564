/*
 * Draws a measurement chart straight onto an Avalonia DrawingContext and turns mouse and keyboard
 * input into cursor moves and box zooms. Render works out the plot rectangle from margins that
 * depend on text size, ChromeMinimal, X-cursor visibility and legend mode. It then recalculates
 * both GraphAxis ranges and paints the layers in a fixed order, from grid up to the zoom box.
 * GetGraphArea repeats the same rectangle maths so the pointer handlers map pixels to data exactly
 * as the last paint did. Traces widen the axes' data range as they are added; a zoom locks the
 * axes to fixed limits and keeps up to eight earlier ranges on a stack that BACK pops. Cursor
 * positions are held in data units, moved by dragging or by arrow keys, and reported through
 * CursorMoved.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WELVALIX.Core.UI;
using WELVALIX.Core.UI.Cursors;
using GraphEngine = WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.App.Controls;

/// <summary>
/// Lightweight Avalonia plotting control for the CCT chart.
/// Renders grid lines, axes, traces, and crosshair cursors via DrawingContext.
/// </summary>
public class WelvalixPlot : Control
{
    // ===== Overlay buttons =====
    private readonly Button _aaButton;
    private readonly Button _markerButton;
    private readonly Button _zoomButton;
    private readonly Button _zoomBackButton;
    /// <summary>
    /// Index into GraphTextSizes.Multipliers that the next cycle steps from. CycleTextSize and the
    /// Aa button advance it; SetTextSizeMode sets it directly with clamping.
    /// </summary>
    private int _textSizeIndex;

    // ===== Traces =====
    private readonly List<PlotTrace> _traces = [];

    /// <summary>Raised when the text-size cycle button (Aa) is clicked.</summary>
    public event System.EventHandler? TextSizeCycled;

    /// <summary>Raised when the marker cycle button (●/+/·) is clicked.</summary>
    public event System.EventHandler? MarkerModeCycled;

    /// <summary>
    /// Whether the overlay buttons (Aa, marker cycle, ZOOM / BACK) are drawn on this plot.
    /// </summary>
    public bool ShowOverlayButtons { get; set; } = true;

    /// <summary>
    /// If true, the plot drops its margins to a 1px inset and skips tick labels,
    /// axis labels, the outer major gridlines, tick nubs and the overlay buttons,
    /// so mostly the data itself is painted.
    /// </summary>
    public bool ChromeMinimal { get; set; }

    /// <summary>
    /// When true, green lines are drawn through x = 0 and y = 0 whenever zero
    /// lies inside the visible axis range.
    /// </summary>
    public bool ShowCentreCrosshair { get; set; }

    /// <summary>
    /// When true, minor gridlines are drawn with a 1-on / 3-off dash pattern
    /// instead of solid lines.
    /// </summary>
    public bool MinorGridlinesDashed { get; set; }

    /// <summary>
    /// Whether the bottom-left ZOOM / BACK overlay buttons are drawn.
    /// </summary>
    public bool ShowZoomButtons { get; set; } = true;

    /// <summary>
    /// Whether the bottom-right ●/+/· marker-mode cycle button is drawn
    /// on this plot, independent of <see cref="ShowZoomButtons"/>
    /// and <see cref="ShowAaButton"/>.
    /// </summary>
    public bool ShowMarkerButton { get; set; } = true;

    /// <summary>
    /// Whether the bottom-right "Aa" text-size cycle button is drawn,
    /// independent of <see cref="ShowMarkerButton"/> /
    /// <see cref="ShowZoomButtons"/>.
    /// </summary>
    public bool ShowAaButton { get; set; } = true;

    /// <summary>Cycles to the next marker mode, as the ● button does.</summary>
    public void CycleMarkerMode()
    {
        // Assigning through the property normalises the value and refreshes the marker button's
        // glyph, so the toolbar button and this method always agree.
        MarkerOverride = WELVALIX.Core.UI.MarkerMode.NextMode(MarkerOverride);
        InvalidateVisual();
        MarkerModeCycled?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// Steps to the next text size exactly as the Aa button does, but from code, so there is no
    /// click event to mark handled.
    /// </summary>
    public void CycleTextSize()
    {
        // The modulo wraps the index back to the first size after the last one, so repeated calls
        // cycle forever instead of running off the array.
        _textSizeIndex = (_textSizeIndex + 1) % WELVALIX.Core.UI.GraphTextSizes.Multipliers.Length;
        TextSizeMultiplier = WELVALIX.Core.UI.GraphTextSizes.Multipliers[_textSizeIndex];
        InvalidateVisual();
        TextSizeCycled?.Invoke(this, System.EventArgs.Empty);
    }

    // ===== Separate axis configs =====
    public GraphAxis XAxis { get; } = new()
    {
        Label = "VCE (V) COLLECTOR-EMITTER VOLTAGE",
        MajorDivisions = 5,
        MinorPerMajor = 5,
        ZeroAtOrigin = true,
    };

    /// <summary>
    /// The Y axis starts with its unit prefix locked to milli, so tick labels stay in mA whatever
    /// the data magnitude.
    /// </summary>
    public GraphAxis YAxis { get; } = new()
    {
        Label = "IC COLLECTOR CURRENT",
        BaseUnit = "A",
        UnitMode = GraphEngine.UnitMode.Locked,
        LockedPrefix = "m",
        MajorDivisions = 5,
        MinorPerMajor = 5,
        ZeroAtOrigin = true,
    };

    // ===== Colors =====
    public Color MajorGridColor { get; set; } = Color.Parse("#008800");
    /// <summary>
    /// Render builds fresh brushes and pens from these colour properties on every paint, so a new
    /// colour shows on the next InvalidateVisual without any other refresh call.
    /// </summary>
    public Color MinorGridColor { get; set; } = Color.Parse("#003300");
    public Color AxisColor { get; set; } = Color.Parse("#008800");
    public Color TextColor { get; set; } = Color.Parse("#FFFFFF");
    public Color BackgroundColor { get; set; } = Color.Parse("#000000");

    // ===== Margins (in pixels, scaled by text size) =====
    private double _marginLeft = 35;
    private double _marginRight = 10;

    /// <summary>Inset used for every margin when ChromeMinimal is true.</summary>
    private const double ChromeMinimalInset = 1;

    /// <summary>
    /// The setters always store into the backing fields, but the getters return the 1 px inset
    /// while ChromeMinimal is on. A margin set in that state therefore takes effect only once
    /// ChromeMinimal is turned off.
    /// </summary>
    public double MarginLeft { get => ChromeMinimal ? ChromeMinimalInset : _marginLeft; set => _marginLeft = value; }
    public double MarginRight { get => ChromeMinimal ? ChromeMinimalInset : _marginRight; set => _marginRight = value; }
    // With X cursors shown, the top margin leaves room for two rows of cursor labels.
    public double MarginTop
    {
        get
        {
            if (ChromeMinimal) return ChromeMinimalInset;
            if (!ShowXCursors) return 10;
            // Each cursor label row is estimated as 1.3 × the 9 pt cursor font plus 6 px. At
            // multiplier 1 that is 17.7 px, so the top margin is 4 + 2 × 17.7 = 39.4 px, which
            // leaves room for the second row DrawCursors uses when XA and XB labels collide.
            double charFontHeight = 9 * TextSizeMultiplier * 1.3 + 6;
            return 4 + charFontHeight * 2;
        }
    }
    public double MarginBottom
    {
        get
        {
            if (ChromeMinimal) return ChromeMinimalInset;
            double tickFontSize = 11 * TextSizeMultiplier * 1.3;
            double labelFontSize = 12 * TextSizeMultiplier * 1.3;
            const double minPadPx = 8;
            const double minFloorPx = 40;
            // At multiplier 1 the sum is 14.3 + 8 + 15.6 + 2 = 39.9 px, so the 40 px floor wins.
            // At multiplier 2 it becomes 28.6 + 8 + 31.2 + 2 = 69.8 px, which gives room for tick
            // labels plus the x-axis label.
            return Math.Max(minFloorPx, tickFontSize + minPadPx + labelFontSize + 2);
        }
    }
    /// <summary>
    /// Length of the tick stub drawn outside the frame at each major gridline. Tick labels are
    /// offset by this amount, and ChromeMinimal replaces it with zero.
    /// </summary>
    public double NubLength { get; set; } = 5;

    // ===== Zoom state =====
    private bool _isZoomed;
    private bool _zoomDragging;
    private Point _zoomStart;
    private Point _zoomEnd;
    /// <summary>
    /// Axis limits saved before each ZoomTo, newest on top. ZoomReset pops one entry per BACK
    /// press.
    /// </summary>
    private readonly Stack<(double MinX, double MaxX, double MinY, double MaxY)> _zoomStack = new();
    /// <summary>
    /// Once eight ranges are saved, ZoomTo still zooms but pushes nothing. BACK then skips straight
    /// from the deepest zoom to the eighth saved range.
    /// </summary>
    private const int MaxZoomLevels = 8;

    // ===== Drag state =====
    private DragTarget _dragging;

    // ===== X cursors =====
    public double? CursorAx { get; set; }
    /// <summary>
    /// Cursor positions are in data units. Null means that cursor is not placed, so it is neither
    /// drawn nor hit-tested.
    /// </summary>
    public double? CursorBx { get; set; }
    public double? CursorAy { get; set; }
    public double? CursorBy { get; set; }
    /// <summary>
    /// Besides gating the X-cursor drawing, this flag enlarges MarginTop to make room for the
    /// cursor label rows.
    /// </summary>
    public bool ShowXCursors { get; set; }
    public bool ShowYCursors { get; set; }
    public bool ShowSlope { get; set; }
    /// <summary>
    /// When a pair is locked, dragging either cursor shifts its partner by the same data delta, so
    /// the spacing between them is kept.
    /// </summary>
    public bool XCursorsLocked { get; set; }
    public bool YCursorsLocked { get; set; }
    public Color CursorColor { get; set; } = Color.Parse("#FFFFFF");

    /// <summary>Screen-pixel proximity threshold for snapping the dragged X cursor to the nearest sample of the plotted traces. Zero (default) disables snapping.</summary>
    public int CursorSnapPixels { get; set; }

    // ===== Zoom mode =====
    public bool ZoomMode { get; set; }
    /// <summary>
    /// Raised once for every cursor whose value changes, by drag or by arrow key, with the new
    /// value in data units. A locked-pair drag raises it twice.
    /// </summary>
    public event Action<CursorId, double>? CursorMoved;
    public event Action<bool>? ZoomChanged;

    // ===== Comet (moving dot cursor) =====
    // When non-null, the comet dot and its 30%-alpha wash are drawn at this
    // data point. Null hides the comet.
    public (double X, double Y)? CometPoint { get; set; }
    public Color CometColor { get; set; } = Color.Parse("#FFFFFF");
    /// <summary>Comet dot radius in device-independent pixels. Default 4.5 px.</summary>
    public double CometRadius { get; set; } = 4.5;

    // ===== Graph title/keys =====
    public string GraphTitle { get; set; } = "";

    /// <summary>Legend mode for <see cref="StepLabels"/>. 0 = off, 1 = a row of coloured squares with labels below the x-axis label, 2 = labels in the right margin beside each trace's rightmost point, 3 = floating labels next to each trace's rightmost point.</summary>
    public int GraphKeysMode { get; set; } = 1;

    // Marker-shape mode driven by the toolbar (●/+/·), normalised by MarkerMode.
    public int MarkerOverride
    {
        // The setter normalises through MarkerMode and returns early when nothing changed. The
        // button glyph is touched only when a button exists, so the property can also be set
        // before the constructor has created it.
        get => _markerOverride;
        set
        {
            int norm = WELVALIX.Core.UI.MarkerMode.Normalize(value);
            if (_markerOverride == norm) return;
            _markerOverride = norm;
            if (_markerButton != null) _markerButton.Content = WELVALIX.Core.UI.MarkerMode.Glyph(norm);
        }
    }
    private int _markerOverride;
    /// <summary>
    /// Label i belongs to trace i. Legend modes use only the first min(trace count, label count)
    /// pairs, and any extra labels or traces are left out of the key.
    /// </summary>
    public string[]? StepLabels { get; set; }

    // ===== Reference traces (faded overlay, drawn behind active) =====
    private readonly List<PlotTrace> _refTraces = [];
    /// <summary>
    /// Drawn top-left as "REF: " plus this text, but only while reference traces are held.
    /// </summary>
    public string? ReferenceLabel { get; set; }
    public bool HasReference => _refTraces.Count > 0;

    // ===== Zoom freeze =====
    /// <summary>When true, <see cref="ZoomResetAll"/> is ignored so the zoom
    /// survives resets. Host-controlled toggle.</summary>
    public bool ZoomFrozen { get; set; }

    // ===== Text size =====
    public double TextSizeMultiplier { get; set; } = GraphTextSizes.Multipliers[3];

    // ===== Info overlay =====
    public int InfoDisplayMode { get; set; } // 0=none, 1=BR, 2=BL, 3=TL, 4=TR
    public string InfoText { get; set; } = "";

    // ===== Vertical marker lines =====
    public List<double>? VerticalMarkers { get; set; }
    public Color VerticalMarkerColor { get; set; } = Color.Parse("#FF8800");

    /// <summary>Labeled vertical lines drawn at a fixed x-axis value with a per-line colour and text. When set, they replace <see cref="VerticalMarkers"/>.</summary>
    public IReadOnlyList<(double X, Color Color, string Label)>? ChannelRangeMarkers { get; set; }

    /// <summary>
    /// Pairs of (T0,V0),(T1,V1) points to overlay as one dashed connecting
    /// line per pair, in the pair's channel colour. Null or empty = no overlay.
    /// </summary>
    public IReadOnlyList<PauseBridge>? PauseBridges { get; set; }

    /// <summary>
    /// A (T0,V0),(T1,V1) point pair plus the channel colour used to draw it.
    /// </summary>
    public sealed record PauseBridge(double T0, double V0, double T1, double V1, Color ChannelColour);

    /// <summary>
    /// Converts a pixel x-coordinate within the plot area to a normalised
    /// 0-1 value (0 = left edge, 1 = right edge).
    /// </summary>
    public double PixelToNormalizedX(double px)
    {
        double gx = MarginLeft;
        double gw = Bounds.Width - MarginLeft - MarginRight;
        if (gw <= 0) return 0;
        return (px - gx) / gw;
    }

    // ===== Shaded regions =====
    public List<(double X0, double X1)>? ShadedRegions { get; set; }
    /// <summary>
    /// The alpha byte of 0x33 makes the default shading a translucent white wash over the traces
    /// behind it.
    /// </summary>
    public Color ShadedRegionColor { get; set; } = Color.Parse("#33FFFFFF");

    // ===== Pause markers =====
    public IReadOnlyList<(double X, string Label)>? PauseMarkers { get; set; }
    public Color PauseMarkerColor { get; set; } = Color.Parse("#FFBF00");

    // ===== Window markers (C, D) =====
    public double? WindowMarkerC { get; set; }
    public double? WindowMarkerD { get; set; }
    public Color WindowMarkerColor { get; set; } = Color.Parse("#00AAFF");

    // ===== Watermarks (logo_e_only.png + logo_plus_only.png) =====

    private static Bitmap? _defaultWatermarkE;
    private static Bitmap? _defaultWatermarkPlus;
    private static bool _defaultWatermarksAttempted;

    /// <summary>
    /// These initialisers run for every new plot, but the static caches mean each bitmap file is
    /// read from disk at most once per process.
    /// </summary>
    public Bitmap? WatermarkImage { get; set; } = LoadDefaultWatermark("logo_e_only.png", ref _defaultWatermarkE);
    public Bitmap? WatermarkPlusImage { get; set; } = LoadDefaultWatermark("logo_plus_only.png", ref _defaultWatermarkPlus);

    /// <summary>
    /// Walks from the application base directory up through at most ten ancestor directories,
    /// looking for graphics/&lt;filename&gt;. The first match is decoded, stored in the shared
    /// static cache and returned to every later caller.
    /// </summary>
    private static Bitmap? LoadDefaultWatermark(string filename, ref Bitmap? cache)
    {
        if (cache != null) return cache;
        // The attempted flag is shared by both watermark files. Once any lookup has failed, a
        // later call for a file whose cache is still empty returns null without searching again.
        if (_defaultWatermarksAttempted && cache == null) return null;

        try
        {
            var baseDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // The loop condition stops at the filesystem root, where Parent is null, even if fewer
            // than ten levels have been walked.
            for (int i = 0; i < 10 && baseDir != null; i++, baseDir = baseDir.Parent!)
            {
                var path = Path.Combine(baseDir.FullName, "graphics", filename);
                if (File.Exists(path))
                {
                    cache = new Bitmap(path);
                    return cache;
                }
            }
        }
        catch
        {
        }

        // Reached both when the search finds nothing and when the catch block swallowed an I/O or
        // bitmap-decoding exception. Both cases are treated as "no watermark".
        _defaultWatermarksAttempted = true;
        return null;
    }

    public WelvalixPlot()
    {
        // Focusable lets the plot take keyboard focus on click, which HandleArrowKeys needs.
        // ClipToBounds keeps anything drawn past the edges, such as rotated labels, inside the
        // control.
        ClipToBounds = true;
        Focusable = true;
        // The handler is attached for both tunnel and bubble, including events already handled, so
        // arrow keys are seen even when a focused child button would consume them. HandleArrowKeys
        // returns at once when the event is already handled, so the second routing pass does not
        // nudge the cursor twice.
        AddHandler(KeyDownEvent, HandleArrowKeys, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);

        // Aa, zoom, zoom-back and marker buttons (positioned in ArrangeOverride)
        _aaButton = new Button
        {
            Content = "Aa",
            Width = 24,
            Height = 20,
            FontSize = 10,
            Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.Parse("#0C0C0C")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#555555")),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        _aaButton.Classes.Add("inc");
        // Same steps as CycleTextSize. Marking the click handled stops it bubbling to ancestors of
        // the plot.
        _aaButton.Click += (s, e) => { _textSizeIndex = (_textSizeIndex + 1) % GraphTextSizes.Multipliers.Length; TextSizeMultiplier = GraphTextSizes.Multipliers[_textSizeIndex]; InvalidateVisual(); TextSizeCycled?.Invoke(this, System.EventArgs.Empty); e.Handled = true; };

        // Button visual style shared by ZOOM / BACK (modern bordered).
        _zoomButton = new Button
        {
            Content = "ZOOM",
            Height = 20,
            Padding = new Thickness(4, 0),
            FontSize = 10,
            Background = new SolidColorBrush(Color.Parse("#0C0C0C")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#555555")),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Only ZOOM and BACK get the custom template. Aa and the marker button keep the default
        // button look, hover highlight included.
        ApplyNoHoverTemplate(_zoomButton);
        // Leaving zoom mode calls ZoomResetForce, which also clears ZoomFrozen and the whole zoom
        // stack, so switching the button off always returns to auto-range. The background turns
        // dark green while zoom mode is active.
        _zoomButton.Click += (s, e) => { ZoomMode = !ZoomMode; if (!ZoomMode) ZoomResetForce(); _zoomButton.Background = new SolidColorBrush(Color.Parse(ZoomMode ? "#005500" : "#0C0C0C")); _zoomButton.Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")); UpdateZoomButtonState(); e.Handled = true; };

        _zoomBackButton = new Button
        {
            Content = "BACK",
            Height = 20,
            Padding = new Thickness(4, 0),
            FontSize = 10,
            Background = new SolidColorBrush(Color.Parse("#0C0C0C")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#555555")),
            BorderThickness = new Thickness(1),
            IsVisible = false,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        ApplyNoHoverTemplate(_zoomBackButton);
        // Each BACK press undoes one zoom level; the button hides itself once ZoomReset reports no
        // zoom left.
        _zoomBackButton.Click += (s, e) => { ZoomReset(); _zoomBackButton.IsVisible = IsZoomed; e.Handled = true; };

        _markerButton = new Button
        {
            Content = WELVALIX.Core.UI.MarkerMode.Glyph(MarkerOverride),
            Height = 20,
            FontSize = 10,
            Padding = new Thickness(4, 0),
            Background = new SolidColorBrush(Color.Parse("#0C0C0C")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderBrush = new SolidColorBrush(Color.Parse("#555555")),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        _markerButton.Classes.Add("inc");
        _markerButton.Click += (s, e) =>
        {
            MarkerOverride = WELVALIX.Core.UI.MarkerMode.NextMode(MarkerOverride);
            InvalidateVisual();
            MarkerModeCycled?.Invoke(this, System.EventArgs.Empty);
            e.Handled = true;
        };

        // The buttons are added as both visual and logical children. That way they are rendered,
        // hit-tested, styled and laid out by MeasureOverride and ArrangeOverride, which position
        // them by hand over the plot.
        VisualChildren.Add(_zoomButton);
        VisualChildren.Add(_zoomBackButton);
        VisualChildren.Add(_markerButton);
        VisualChildren.Add(_aaButton);
        LogicalChildren.Add(_zoomButton);
        LogicalChildren.Add(_zoomBackButton);
        LogicalChildren.Add(_markerButton);
        LogicalChildren.Add(_aaButton);
    }

    /// <summary>
    /// Out-of-range modes are clamped, so -1 selects the first size and a large value the last.
    /// Unlike CycleTextSize, this neither repaints nor raises TextSizeCycled.
    /// </summary>
    public void SetTextSizeMode(int mode)
    {
        _textSizeIndex = Math.Clamp(mode, 0, GraphTextSizes.Multipliers.Length - 1);
        TextSizeMultiplier = GraphTextSizes.Multipliers[_textSizeIndex];
    }

    /// <summary>
    /// Each button is measured so its DesiredSize is ready for ArrangeOverride. The plot asks for
    /// all the space offered, and for zero in any direction where the offer is infinite, so it
    /// never grows from its own content.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        _aaButton.Measure(availableSize);
        _markerButton.Measure(availableSize);
        _zoomButton.Measure(availableSize);
        _zoomBackButton.Measure(availableSize);
        return new Size(double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
                        double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    /// <summary>
    /// Positions the overlay buttons each layout pass. ShowOverlayButtons and ChromeMinimal hide
    /// them all; otherwise each button's own Show flag decides.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        const double overlayMargin = 4;
        if (ShowOverlayButtons && !ChromeMinimal && finalSize.Width > 0 && finalSize.Height > 0)
        {
            // Bottom-right: Aa button, with the marker cycle button to its left
            var aaSize = _aaButton.DesiredSize;
            var markerSize = _markerButton.DesiredSize;
            var zoomSize = _zoomButton.DesiredSize;
            var backSize = _zoomBackButton.DesiredSize;

            // Example: a 400 × 300 control with a 24 × 20 Aa button puts Aa at (372, 276), 4 px in
            // from the bottom-right corner.
            double rightX = finalSize.Width - aaSize.Width - overlayMargin;
            double markerY = finalSize.Height - aaSize.Height - overlayMargin;
            _aaButton.Arrange(new Rect(rightX, markerY, aaSize.Width, aaSize.Height));
            _aaButton.IsVisible = ShowAaButton;

            // Marker button one cell left of Aa.
            double markerX = ShowAaButton ? rightX - markerSize.Width - 2 : rightX;
            double markerRowY = finalSize.Height - markerSize.Height - overlayMargin;
            _markerButton.Arrange(new Rect(markerX, markerRowY, markerSize.Width, markerSize.Height));
            _markerButton.IsVisible = ShowMarkerButton;

            // Bottom-left: Zoom + BACK when ShowZoomButtons is true
            if (ShowZoomButtons)
            {
                double zoomX = overlayMargin;
                double zoomY = finalSize.Height - zoomSize.Height - overlayMargin;
                _zoomButton.Arrange(new Rect(zoomX, zoomY, zoomSize.Width, zoomSize.Height));
                _zoomButton.IsVisible = true;

                // BACK is positioned here but its visibility is left alone. The BACK click handler
                // and UpdateZoomButtonState show it only while a zoom is active.
                double backX = zoomX + zoomSize.Width + 2;
                _zoomBackButton.Arrange(new Rect(backX, zoomY, backSize.Width, backSize.Height));
            }
            else
            {
                _zoomButton.IsVisible = false;
                _zoomBackButton.IsVisible = false;
            }
        }
        else
        {
            _aaButton.IsVisible = false;
            _markerButton.IsVisible = false;
            _zoomButton.IsVisible = false;
            _zoomBackButton.IsVisible = false;
        }

        return finalSize;
    }

    /// <summary>
    /// Refreshes the back button's visibility based on zoom state and the
    /// overlay / zoom-button settings.
    /// </summary>
    public void UpdateZoomButtonState()
    {
        // Call after zooming or after changing ShowOverlayButtons or ShowZoomButtons. ZoomTo and
        // ZoomReset do not touch the button themselves.
        _zoomBackButton.IsVisible = ShowOverlayButtons && ShowZoomButtons && IsZoomed;
    }

    /// <summary>
    /// Bordered button template without the default hover highlight.
    /// </summary>
    private static void ApplyNoHoverTemplate(Button btn)
    {
        btn.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        // The template binds the Border's background, border brush and thickness to the Button's
        // own properties, so later assignments show up immediately, such as the ZOOM button
        // turning green. Leaving out any hover style means the button has no hover highlight.
        btn.Template = new FuncControlTemplate<Button>((b, ns) =>
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(2),
                [!Border.BackgroundProperty] = b[!TemplatedControl.BackgroundProperty],
                [!Border.BorderBrushProperty] = b[!TemplatedControl.BorderBrushProperty],
                [!Border.BorderThicknessProperty] = b[!TemplatedControl.BorderThicknessProperty],
            };
            var content = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = b[!ContentControl.ContentProperty],
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                [!ContentPresenter.ForegroundProperty] = b[!TemplatedControl.ForegroundProperty],
            };
            border.Child = content;
            return border;
        });
    }

    // ===== Convenience properties =====

    public double XMin
    {
        get => XAxis.Min;
        // Setting either limit switches the axis to Locked, so auto-ranging stops until AutoScale,
        // ZoomResetAll or ZoomResetForce puts it back to Auto.
        set { XAxis.RangeMode = GraphEngine.RangeMode.Fixed; XAxis.FixedMin = value; }
    }
    public double XMax
    {
        get => XAxis.Max;
        set { XAxis.RangeMode = GraphEngine.RangeMode.Fixed; XAxis.FixedMax = value; }
    }

    // ===== Zoom / navigation =====

    /// <summary>
    /// Zoom into a user-defined box by locking axes to the given range.
    /// Saves old state to allow back-button reset.
    /// </summary>
    public void ZoomTo(double x1, double x2, double y1, double y2)
    {
        // The current limits are saved before they are overwritten, so BACK can return to exactly
        // this view.
        if (_zoomStack.Count < MaxZoomLevels)
            _zoomStack.Push((XAxis.Min, XAxis.Max, YAxis.Min, YAxis.Max));

        double minX = Math.Min(x1, x2), maxX = Math.Max(x1, x2);
        double minY = Math.Min(y1, y2), maxY = Math.Max(y1, y2);
        // A zero-width span is widened by one data unit so the axis never gets Min equal to Max.
        // For example, x1 = x2 = 2 gives 2..3. Drag boxes under 5 px never get this far, so this
        // mainly guards direct calls.
        if (minX == maxX) maxX = minX + 1;
        if (minY == maxY) maxY = minY + 1;

        // If an axis is currently shown reversed (Min above Max), the new limits are stored
        // reversed too, so the zoom keeps the orientation. For example, on an axis running 10 to
        // 0, a box from 2 to 5 stores FixedMin 5 and FixedMax 2.
        bool xInv = XAxis.Min > XAxis.Max;
        bool yInv = YAxis.Min > YAxis.Max;
        XAxis.RangeMode = GraphEngine.RangeMode.Fixed;
        XAxis.FixedMin = xInv ? maxX : minX;
        XAxis.FixedMax = xInv ? minX : maxX;
        YAxis.RangeMode = GraphEngine.RangeMode.Fixed;
        YAxis.FixedMin = yInv ? maxY : minY;
        YAxis.FixedMax = yInv ? minY : maxY;

        // The zoom flag is set even when the stack was full and nothing was pushed, so BACK stays
        // available.
        _isZoomed = true;
        InvalidateVisual();
        ZoomChanged?.Invoke(true);
    }

    /// <summary>
    /// Pop one level from the zoom stack. At the bottom, fully unlocks axes
    /// so auto-scale resumes.
    /// </summary>
    public void ZoomReset()
    {
        // Popped limits are applied as Locked while deeper levels remain. Undoing the first zoom
        // discards the last saved limits and returns the axes to Auto.
        if (_zoomStack.Count > 1)
        {
            var (oldMinX, oldMaxX, oldMinY, oldMaxY) = _zoomStack.Pop();
            XAxis.RangeMode = GraphEngine.RangeMode.Fixed;
            XAxis.FixedMin = oldMinX;
            XAxis.FixedMax = oldMaxX;
            YAxis.RangeMode = GraphEngine.RangeMode.Fixed;
            YAxis.FixedMin = oldMinY;
            YAxis.FixedMax = oldMaxY;
            _isZoomed = _zoomStack.Count > 0;
        }
        else
        {
            _zoomStack.Clear();
            XAxis.RangeMode = GraphEngine.RangeMode.Auto;
            YAxis.RangeMode = GraphEngine.RangeMode.Auto;
            _isZoomed = false;
        }
        InvalidateVisual();
        ZoomChanged?.Invoke(_isZoomed);
    }

    /// <summary>Clears the zoom stack and returns both axes to auto-range,
    /// unless <see cref="ZoomFrozen"/> is set.</summary>
    public void ZoomResetAll()
    {
        // A frozen zoom returns without raising ZoomChanged, so listeners see no change.
        if (ZoomFrozen) return;
        _zoomStack.Clear();
        XAxis.RangeMode = GraphEngine.RangeMode.Auto;
        YAxis.RangeMode = GraphEngine.RangeMode.Auto;
        _isZoomed = false;
        InvalidateVisual();
        ZoomChanged?.Invoke(false);
    }

    /// <summary>
    /// Clears the freeze flag and the zoom stack, returning both axes to auto-range.
    /// </summary>
    public void ZoomResetForce()
    {
        // Unlike ZoomResetAll, this always resets and also clears the freeze flag. It is what
        // leaving zoom mode through the ZOOM button uses.
        ZoomFrozen = false;
        _zoomStack.Clear();
        XAxis.RangeMode = GraphEngine.RangeMode.Auto;
        YAxis.RangeMode = GraphEngine.RangeMode.Auto;
        _isZoomed = false;
        InvalidateVisual();
        ZoomChanged?.Invoke(false);
    }

    /// <summary>True when the plot is in a user-driven zoom state (locked axes
    /// after a zoom-box drag with no subsequent reset).</summary>
    public bool IsZoomed => _isZoomed;

    /// <summary>
    /// Stores the current traces as a faded reference overlay drawn dashed
    /// behind subsequent traces. Clear via <see cref="ClearReference"/>.
    /// </summary>
    public void SetReference(string label)
    {
        // The X and Y arrays are cloned, so later changes to the caller's arrays cannot alter the
        // stored reference. Colours get alpha 90 of 255 for the faded look. ShowMarkers is copied,
        // but DrawTraces never draws markers for reference traces.
        _refTraces.Clear();
        foreach (var t in _traces)
        {
            _refTraces.Add(new PlotTrace(
                (double[])t.X.Clone(),
                (double[])t.Y.Clone(),
                Color.FromArgb(90, t.Color.R, t.Color.G, t.Color.B),
                t.LineWidth, t.ShowMarkers));
        }
        ReferenceLabel = label;
        InvalidateVisual();
    }

    public void SetReferenceOpacity(double opacity)
    {
        // The opacity is scaled to a byte, kept between 10 and 255, and truncated. For example,
        // 0.5 gives 127, 0 gives 10 (so the reference never fully vanishes), and 2 gives 255.
        byte a = (byte)Math.Clamp(opacity * 255, 10, 255);
        for (int i = 0; i < _refTraces.Count; i++)
        {
            var t = _refTraces[i];
            var newColor = Color.FromArgb(a, t.Color.R, t.Color.G, t.Color.B);
            // The record copy replaces only the colour; the cloned data arrays are shared with the
            // old record.
            _refTraces[i] = t with { Color = newColor };
        }
        InvalidateVisual();
    }

    /// <summary>Clears the reference overlay from the plot.</summary>
    public void ClearReference()
    {
        // The axis data range is left alone, so the reference's extent keeps influencing
        // auto-range until Clear resets it.
        _refTraces.Clear();
        ReferenceLabel = null;
        InvalidateVisual();
    }
    public double YMin
    {
        get => YAxis.Min;
        set { YAxis.RangeMode = GraphEngine.RangeMode.Fixed; YAxis.FixedMin = value; }
    }
    public double YMax
    {
        get => YAxis.Max;
        set { YAxis.RangeMode = GraphEngine.RangeMode.Fixed; YAxis.FixedMax = value; }
    }
    public string XAxisLabel
    {
        get => XAxis.Label;
        set => XAxis.Label = value;
    }
    public string YAxisLabel
    {
        get => YAxis.Label;
        set => YAxis.Label = value;
    }

    public int MajorDivisionsX
    {
        get => XAxis.MajorDivisions;
        set => XAxis.MajorDivisions = value;
    }
    public int MajorDivisionsY
    {
        get => YAxis.MajorDivisions;
        set => YAxis.MajorDivisions = value;
    }
    /// <summary>
    /// Reading returns the X axis value only; writing sets both axes, so the two grids always share
    /// the same minor subdivision.
    /// </summary>
    public int MinorPerMajor
    {
        get => XAxis.MinorPerMajor;
        set { XAxis.MinorPerMajor = value; YAxis.MinorPerMajor = value; }
    }

    /// <summary>
    /// Gets the active GraphPreset for auto-scaling and decorations.
    /// </summary>
    public GraphEngine.GraphPreset? ActivePreset { get; private set; }

    /// <summary>
    /// Apply a graph preset — copies axis config from the preset's AxisConfig
    /// into the runtime GraphAxis objects.
    /// </summary>
    public void ApplyPreset(GraphEngine.GraphPreset preset)
    {
        // The preset is cloned so later edits to the caller's object do not change ActivePreset.
        // MinorPerMajor and ZeroAtOrigin are not in the copied set, so they keep their current
        // values.
        ActivePreset = preset.Clone();
        CopyAxisConfigToGraphAxis(preset.XAxis, XAxis);
        CopyAxisConfigToGraphAxis(preset.YAxis, YAxis);
        // Sync external label properties with the new axis labels
        XAxisLabel = preset.XAxis.Label;
        YAxisLabel = preset.YAxis.Label;
    }

    private static void CopyAxisConfigToGraphAxis(GraphEngine.AxisConfig src, GraphAxis dst)
    {
        dst.Label = src.Label;
        dst.BaseUnit = src.BaseUnit;
        dst.UnitMode = src.UnitMode;
        dst.LockedPrefix = src.LockedPrefix;
        dst.MajorDivisions = src.MajorDivisions;
        dst.IncludeZero = src.IncludeZero;
        dst.RangeMode = src.RangeMode;
        dst.FixedMin = src.FixedMin;
        dst.FixedMax = src.FixedMax;
        dst.FullScale = src.FullScale;
        dst.AxisType = src.Type;
        dst.LogFloor = src.LogFloor;
    }

    /// <summary>
    /// Returns the preset code, or 0 if no preset is active.
    /// </summary>
    public int ActivePresetCode => ActivePreset?.Code ?? 0;

    // ===== Clear =====

    public void Clear()
    {
        // Resetting the data range and then expanding it by the reference traces keeps held
        // reference curves inside the auto-range even after every active trace is removed.
        _traces.Clear();
        XAxis.ResetDataRange();
        YAxis.ResetDataRange();
        foreach (var rt in _refTraces) { XAxis.ExpandRange(rt.X); YAxis.ExpandRange(rt.Y); }
        InvalidateVisual();
    }

    /// <summary>
    /// Adds a trace to the plot. Axis ranges expand to fit all data.
    /// </summary>
    public void AddTrace(double[] x, double[] y, Color color, float lineWidth = 1.5f)
    {
        // The arrays are stored by reference, not copied. Mutating them afterwards changes what is
        // drawn on the next paint, but not the axis range, which was widened only here. Nothing
        // repaints by itself; the caller must trigger a repaint after adding. Y must be at least
        // as long as X, because drawing indexes Y by X's length.
        _traces.Add(new PlotTrace(x, y, color, lineWidth));
        XAxis.ExpandRange(x);
        YAxis.ExpandRange(y);
    }

    public void AddTraceWithMarkers(double[] x, double[] y, Color lineColor, Color[] markerColors, float lineWidth = 1.5f, string[]? markerLabels = null)
    {
        // Marker colours and labels are matched to points by index. Points past the end of either
        // array fall back to the trace colour or get no label.
        _traces.Add(new PlotTrace(x, y, lineColor, lineWidth, true, markerColors, markerLabels));
        XAxis.ExpandRange(x);
        YAxis.ExpandRange(y);
    }

    /// <summary>
    /// Reset both axes to auto-range and invalidate.
    /// </summary>
    public void AutoScale()
    {
        // Unlike ZoomResetAll, the zoom stack and zoom flag are left as they are. Recalculate runs
        // here and again on every Render.
        XAxis.RangeMode = GraphEngine.RangeMode.Auto;
        YAxis.RangeMode = GraphEngine.RangeMode.Auto;
        XAxis.Recalculate();
        YAxis.Recalculate();
        InvalidateVisual();
    }

    // ===== Render =====

    public override void Render(DrawingContext ctx)
    {
        // Layers are painted back to front, so the call order in this method decides what overlaps
        // what.
        var bounds = Bounds;
        double w = bounds.Width, h = bounds.Height;

        // Background
        ctx.DrawRectangle(
            new SolidColorBrush(BackgroundColor), null,
            new Rect(0, 0, w, h));

        double gx, gy, gw, gh;

        // Compute graph region with dynamic bottom margin for step keys
        double keyBottomMargin = 0;
        // In legend mode 1 the plot is shortened by one key row. Its height is the larger of 8 ×
        // multiplier and the measured height of "Xy" at the key font, plus 4 px above and below.
        if (GraphKeysMode == 1 && StepLabels is { Length: > 0 })
        {
            var keyLabelMeasure = new FormattedText(
                "Xy",
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                MonoTypeface,
                9 * TextSizeMultiplier,
                Brushes.White);
            double keyFontSize = Math.Max(8 * TextSizeMultiplier, keyLabelMeasure.Height);
            keyBottomMargin = 4 + keyFontSize + 4;
        }
        gx = MarginLeft;
        gy = MarginTop;
        var marginRightWithKeys = MarginRight;
        // Legend mode 2 writes labels in the right margin, so at least 70 px are reserved there.
        if (GraphKeysMode == 2 && StepLabels is { Length: > 0 })
            marginRightWithKeys = Math.Max(MarginRight, 70);
        gw = w - MarginLeft - marginRightWithKeys;
        gh = h - MarginTop - MarginBottom - keyBottomMargin;
        // If the margins leave no room, only the background is painted and nothing else.
        if (gw <= 0 || gh <= 0) return;

        // Ranges are recalculated every paint, so axis limits follow new data or locked limits
        // without a separate update step.
        XAxis.Recalculate();
        YAxis.Recalculate();

        // Order matters here: grid first, data next, then markers and cursors, then labels and
        // overlays. The zoom box comes almost last so it stays visible over everything except the
        // reference label.
        DrawGrid(ctx, gx, gy, gw, gh);
        if (ShowCentreCrosshair) DrawCentreCrosshair(ctx, gx, gy, gw, gh);
        DrawShadedRegions(ctx, gx, gy, gw, gh);
        DrawTraces(ctx, gx, gy, gw, gh);
        DrawComet(ctx, gx, gy, gw, gh);
        DrawPauseBridges(ctx, gx, gy, gw, gh);
        DrawPauseMarkers(ctx, gx, gy, gw, gh);
        DrawVerticalMarkers(ctx, gx, gy, gw, gh);
        DrawWindowMarkers(ctx, gx, gy, gw, gh);
        DrawCursors(ctx, gx, gy, gw, gh);
        DrawAxisLabels(ctx, gx, gy, gw, gh, w, h);
        DrawTitle(ctx, gx, gy, gw);
        DrawGraphKeys(ctx, gx, gy, gw, gh, w, h);
        DrawWatermark(ctx, gx, gy, gw, gh);
        DrawInfoOverlay(ctx, gx, gy, gw, gh);
        DrawZoomBox(ctx, gx, gy, gw, gh);
        DrawReferenceLabel(ctx, gx, gy, gw, gh);
    }

    private void DrawGrid(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        // The dashed option draws minor lines as 1 px on and 3 px off.
        var minorPen = MinorGridlinesDashed
            ? new Pen(new SolidColorBrush(MinorGridColor), 1, new DashStyle(new double[] { 1, 3 }, 0))
            : new Pen(new SolidColorBrush(MinorGridColor), 1);
        var majorPen = new Pen(new SolidColorBrush(MajorGridColor), 1);
        var axisPen = new Pen(new SolidColorBrush(AxisColor), 1);
        var textBrush = new SolidColorBrush(TextColor);
        double tickFontSize = 11 * TextSizeMultiplier;

        DrawAxisGrid(ctx, XAxis, true, gx, gy, gw, gh, majorPen, minorPen, textBrush, tickFontSize);
        DrawAxisGrid(ctx, YAxis, false, gx, gy, gw, gh, majorPen, minorPen, textBrush, tickFontSize);

        // Plot frame
        ctx.DrawRectangle(null, axisPen, new Rect(gx, gy, gw, gh));
    }

    private void DrawAxisGrid(DrawingContext ctx, GraphAxis axis, bool isXAxis, double gx, double gy, double gw, double gh,
        Pen majorPen, Pen minorPen, IBrush textBrush, double tickFontSize)
    {
        // Both logarithmic axis types draw a major line per decade value from MajorTickValues and
        // minor lines at 2 to 9 times each decade.
        if (axis.AxisType is GraphEngine.AxisType.Logarithmic or GraphEngine.AxisType.SymmetricLogarithmic)
        {
            // Log axis: a major line per decade, minor lines at 2..9 × each decade
            foreach (double major in axis.MajorTickValues())
            {
                double norm = axis.Normalize(major);
                // Majors outside the normalised 0..1 span are skipped, but their minor multiples
                // are still tried, because part of a decade can be visible even when its start is
                // not.
                if (norm >= 0 && norm <= 1)
                {
                    if (isXAxis)
                    {
                        double px = gx + norm * gw;
                        ctx.DrawLine(majorPen, new Point(px, gy), new Point(px, gy + gh + NubLength));
                        var ft = new FormattedText(axis.FormatTick(major), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, tickFontSize, textBrush);
                        ctx.DrawText(ft, new Point(px - ft.Width / 2, gy + gh + NubLength + 2));
                    }
                    else
                    {
                        double py = axis.PixelYForNormalized(norm, gy, gh);
                        ctx.DrawLine(majorPen, new Point(gx - NubLength, py), new Point(gx + gw, py));
                        var ft = new FormattedText(axis.FormatTick(major), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, tickFontSize, textBrush);
                        ctx.DrawText(ft, new Point(gx - NubLength - ft.Width - 3, py - ft.Height / 2));
                    }
                }

                // Multiples of zero are all zero, so a zero major has no minors.
                if (major == 0) continue;
                foreach (double mult in new double[] { 2, 3, 4, 5, 6, 7, 8, 9 })
                {
                    double minorNorm = axis.Normalize(major * mult);
                    // Minors exactly on the edges are excluded so they are not drawn over the plot
                    // frame.
                    if (minorNorm <= 0 || minorNorm >= 1) continue;
                    if (isXAxis)
                    {
                        double px = gx + minorNorm * gw;
                        ctx.DrawLine(minorPen, new Point(px, gy), new Point(px, gy + gh));
                    }
                    else
                    {
                        double py = axis.PixelYForNormalized(minorNorm, gy, gh);
                        ctx.DrawLine(minorPen, new Point(gx, py), new Point(gx + gw, py));
                    }
                }
            }
            return;
        }

        // Linear axis: minor lines first, then majors with tick labels
        int totalMinor = axis.MajorDivisions * axis.MinorPerMajor;
        for (int i = 1; i < totalMinor; i++)
        {
            if (i % axis.MinorPerMajor == 0) continue;
            double frac = (double)i / totalMinor;
            if (isXAxis)
            {
                double px = gx + frac * gw;
                ctx.DrawLine(minorPen, new Point(px, gy), new Point(px, gy + gh));
            }
            else
            {
                double py = axis.PixelYForNormalized(frac, gy, gh);
                ctx.DrawLine(minorPen, new Point(gx, py), new Point(gx + gw, py));
            }
        }

        // Majors run from 0 to MajorDivisions inclusive, so both edges get a gridline and a label.
        // ChromeMinimal drops the two edge lines because the frame already covers them.
        for (int i = 0; i <= axis.MajorDivisions; i++)
        {
            if (ChromeMinimal && (i == 0 || i == axis.MajorDivisions)) continue;
            double frac = (double)i / axis.MajorDivisions;
            double value = axis.ValueAt(i);
            double nub = ChromeMinimal ? 0 : NubLength;
            if (isXAxis)
            {
                double px = gx + frac * gw;
                ctx.DrawLine(majorPen, new Point(px, gy), new Point(px, gy + gh + nub));
                if (!ChromeMinimal)
                {
                    var ft = new FormattedText(axis.FormatTick(value), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, tickFontSize, textBrush);
                    ctx.DrawText(ft, new Point(px - ft.Width / 2, gy + gh + NubLength + 2));
                }
            }
            else
            {
                double py = axis.PixelYForNormalized(frac, gy, gh);
                ctx.DrawLine(majorPen, new Point(gx - nub, py), new Point(gx + gw, py));
                // With ShowOnlyZeroLabel set, only the tick whose value is within 1e-10 of zero is
                // labelled; the tolerance absorbs floating-point error in ValueAt.
                if (!ChromeMinimal && (!axis.ShowOnlyZeroLabel || Math.Abs(value) < 1e-10))
                {
                    var ft = new FormattedText(axis.FormatTick(value), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, tickFontSize, textBrush);
                    ctx.DrawText(ft, new Point(gx - NubLength - ft.Width - 3, py - ft.Height / 2));
                }
            }
        }
    }

    /// <summary>
    /// Draws lines through x = 0 and y = 0, each only when zero lies strictly
    /// inside the visible range of its axis.
    /// </summary>
    private void DrawCentreCrosshair(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        // The crosshair pen is green at alpha 204, about 80 percent opacity.
        var crossPen = new Pen(
            new SolidColorBrush(Color.FromArgb(204, 0, 204, 0)), 1.5);
        // Zero is placed by linear interpolation. For example, an X range of -5..5 gives xFrac
        // 0.5, the middle of the plot.
        if (XAxis.Min < 0 && XAxis.Max > 0)
        {
            double xFrac = (0 - XAxis.Min) / (XAxis.Max - XAxis.Min);
            double xPx = gx + xFrac * gw;
            ctx.DrawLine(crossPen, new Point(xPx, gy), new Point(xPx, gy + gh));
        }
        if (YAxis.Min < 0 && YAxis.Max > 0)
        {
            double yFrac = (0 - YAxis.Min) / (YAxis.Max - YAxis.Min);
            double yPx = YAxis.PixelYForNormalized(yFrac, gy, gh);
            ctx.DrawLine(crossPen, new Point(gx, yPx), new Point(gx + gw, yPx));
        }
    }

    /// <summary>
    /// Overlays dashed straight lines connecting each (T0,V0) → (T1,V1) pair in
    /// <see cref="PauseBridges"/>. Null or empty produces no drawing.
    /// </summary>
    private void DrawPauseBridges(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        // The using statement that follows has no braces, so the clip covers the whole foreach
        // loop below it.
        if (PauseBridges is null || PauseBridges.Count == 0) return;

        // Clip to the graph bounds via PushClip — disposed after the loop.
        using (ctx.PushClip(new Rect(gx, gy, gw, gh)))

        foreach (var bridge in PauseBridges)
        {
            // Bridge endpoints are not clamped; a bridge that leaves the visible range is simply
            // cut off by the clip.
            double t0 = XAxis.Normalize(bridge.T0), v0 = YAxis.Normalize(bridge.V0);
            double t1 = XAxis.Normalize(bridge.T1), v1 = YAxis.Normalize(bridge.V1);

            double x0 = gx + t0 * gw;   double y0 = YAxis.PixelYForNormalized(v0, gy, gh);
            double x1 = gx + t1 * gw;   double y1 = YAxis.PixelYForNormalized(v1, gy, gh);

            var pen = new Pen(new SolidColorBrush(bridge.ChannelColour), 1.5, new DashStyle(new double[] { 2, 3 }, 0));
            ctx.DrawLine(pen, new Point(x0, y0), new Point(x1, y1));
        }
    }

    /// <summary>
    /// Comet visualisation — bright dot at the live data point with a translucent
    /// wash around it. Skipped when no comet point is set or it lies outside the plot.
    /// </summary>
    private void DrawComet(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        // The pattern match both skips a null CometPoint and unpacks its two coordinates.
        if (CometPoint is not (double tx, double ty)) return;

        double xFrac = XAxis.Normalize(tx);
        double yFrac = YAxis.Normalize(ty);
        double px = gx + xFrac * gw;
        double py = YAxis.PixelYForNormalized(yFrac, gy, gh);

        // Skip if the comet lies outside the visible graph area so the dot
        // doesn't bleed into the axis labels.
        if (px < gx || px > gx + gw || py < gy || py > gy + gh) return;

        // Clip the comet to the graph area
        using (ctx.PushClip(new Rect(gx, gy, gw, gh)))
        {
            // Translucent wash at 30% opacity.
            var washBrush = new SolidColorBrush(CometColor, 0.3);
            // The wash radius is 2.1 × the head radius, so the default 4.5 px head sits in a 9.45
            // px halo at 30 percent opacity.
            ctx.DrawEllipse(washBrush, null, new Point(px, py),
                CometRadius * 2.1, CometRadius * 2.1);

            // Solid comet head.
            var headBrush = new SolidColorBrush(CometColor, 1.0);
            ctx.DrawEllipse(headBrush, null, new Point(px, py),
                CometRadius, CometRadius);
        }
    }

    private void DrawTraces(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        // Clip all data rendering to the graph area
        using (ctx.PushClip(new Rect(gx, gy, gw, gh)))
        {
            // Reference traces — drawn first so active traces overlay on top
            foreach (var trace in _refTraces)
            {
                // A line needs at least two points, so shorter traces are skipped, and so are
                // their markers.
                if (trace.X.Length < 2) continue;

                var pen = new Pen(new SolidColorBrush(trace.Color), trace.LineWidth, new DashStyle(new double[] { 4, 3 }, 0));
                var geo = new StreamGeometry();
                using (var geoCtx = geo.Open())
                {
                    bool first = true;
                    for (int i = 0; i < trace.X.Length; i++)
                    {
                        if (double.IsNaN(trace.X[i]) || double.IsNaN(trace.Y[i]) ||
                            double.IsInfinity(trace.X[i]) || double.IsInfinity(trace.Y[i]))
                        {
                            first = true;
                            continue;
                        }

                        double normX = XAxis.Normalize(trace.X[i]);
                        double normY = YAxis.Normalize(trace.Y[i]);

                        double px = gx + normX * gw;
                        double py = YAxis.PixelYForNormalized(normY, gy, gh);

                        // Off-range points are clamped onto the frame, so a curve leaving the view
                        // runs along the border instead of vanishing.
                        px = Math.Clamp(px, gx, gx + gw);
                        py = Math.Clamp(py, gy, gy + gh);

                        if (first)
                        {
                            geoCtx.BeginFigure(new Point(px, py), isFilled: false);
                            first = false;
                        }
                        else
                        {
                            geoCtx.LineTo(new Point(px, py));
                        }
                    }
                }
                ctx.DrawGeometry(null, pen, geo);
            }

            // Active traces — drawn on top
            foreach (var trace in _traces)
            {
                if (trace.X.Length < 2) continue;

                var pen = new Pen(new SolidColorBrush(trace.Color), trace.LineWidth);
                var geo = new StreamGeometry();
                using (var geoCtx = geo.Open())
                {
                    bool first = true;
                    for (int i = 0; i < trace.X.Length; i++)
                    {
                        if (double.IsNaN(trace.X[i]) || double.IsNaN(trace.Y[i]) ||
                            double.IsInfinity(trace.X[i]) || double.IsInfinity(trace.Y[i]))
                        {
                            // A NaN or infinite sample breaks the line: the next finite point
                            // starts a new figure, leaving a visible gap.
                            first = true;
                            continue;
                        }

                        double normX = XAxis.Normalize(trace.X[i]);
                        double normY = YAxis.Normalize(trace.Y[i]);

                        double px = gx + normX * gw;
                        double py = YAxis.PixelYForNormalized(normY, gy, gh);

                        // Clamp to the graph area so out-of-range points stay on the edge
                        px = Math.Clamp(px, gx, gx + gw);
                        py = Math.Clamp(py, gy, gy + gh);

                        if (first)
                        {
                            geoCtx.BeginFigure(new Point(px, py), isFilled: false);
                            first = false;
                        }
                        else
                        {
                            geoCtx.LineTo(new Point(px, py));
                        }
                    }
                }
                ctx.DrawGeometry(null, pen, geo);

                // Marker crosses, shown according to the marker mode and the trace's own flag.
                if (WELVALIX.Core.UI.MarkerMode.ShowMarkers(MarkerOverride, trace.ShowMarkers, trace.X.Length))
                {
                double crossSize = 5;
                for (int i = 0; i < trace.X.Length; i++)
                {
                    double normX = XAxis.Normalize(trace.X[i]);
                    double normY = YAxis.Normalize(trace.Y[i]);
                    double px = gx + normX * gw;
                    double py = YAxis.PixelYForNormalized(normY, gy, gh);
                    // Unlike the line points, markers outside the plot are dropped rather than
                    // clamped, so no crosses pile up on the border.
                    if (px < gx || px > gx + gw || py < gy || py > gy + gh) continue;

                    // A per-point colour is used when the array has an entry for this index;
                    // otherwise the trace colour is used.
                    var markerColor = trace.MarkerColors != null && i < trace.MarkerColors.Length ? trace.MarkerColors[i] : trace.Color;
                    var crossPen = new Pen(new SolidColorBrush(markerColor), 2);
                    ctx.DrawLine(crossPen, new Point(px - crossSize, py - crossSize), new Point(px + crossSize, py + crossSize));
                    ctx.DrawLine(crossPen, new Point(px - crossSize, py + crossSize), new Point(px + crossSize, py - crossSize));
                    if (trace.MarkerLabels != null && i < trace.MarkerLabels.Length)
                    {
                        var markerText = new FormattedText(
                            trace.MarkerLabels[i],
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Consolas", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                            10 * TextSizeMultiplier,
                            new SolidColorBrush(markerColor));
                        // The label is centred horizontally above the cross, 2 px clear of its top
                        // arm.
                        ctx.DrawText(markerText, new Point(px - (markerText.Width / 2), py - crossSize - markerText.Height - 2));
                    }
                }
                }
            }
        }
    }

    private void DrawShadedRegions(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (ShadedRegions == null || ShadedRegions.Count == 0) return;
        var brush = new SolidColorBrush(ShadedRegionColor);
        foreach (var (x0, x1) in ShadedRegions)
        {
            double nx0 = XAxis.Normalize(x0);
            double nx1 = XAxis.Normalize(x1);
            // Regions wholly outside the view are skipped and partial ones trimmed. For example,
            // normalised -0.2..0.3 is drawn as 0..0.3.
            if (nx1 < 0 || nx0 > 1) continue;
            nx0 = Math.Max(0, nx0);
            nx1 = Math.Min(1, nx1);
            double px0 = gx + nx0 * gw;
            double px1 = gx + nx1 * gw;
            ctx.DrawRectangle(brush, null, new Rect(px0, gy, px1 - px0, gh));
        }
    }

    private void DrawPauseMarkers(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (PauseMarkers == null || PauseMarkers.Count == 0) return;
        // Each visible pause gets a dashed full-height line; the label is optional.
        var pen = new Pen(new SolidColorBrush(PauseMarkerColor), 1, DashStyle.Dash);
        var textBrush = new SolidColorBrush(PauseMarkerColor);
        double minX = Math.Min(XAxis.Min, XAxis.Max), maxX = Math.Max(XAxis.Min, XAxis.Max);
        double fontSize = 9 * TextSizeMultiplier;
        foreach (var (pauseX, label) in PauseMarkers)
        {
            if (pauseX < minX || pauseX > maxX) continue;
            double px = gx + XAxis.Normalize(pauseX) * gw;
            ctx.DrawLine(pen, new Point(px, gy), new Point(px, gy + gh));
            if (string.IsNullOrEmpty(label)) continue;

            var ft = new FormattedText(label, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Consolas"), fontSize, textBrush);
            // After rotating by -90 degrees, the local point (-(gy+gh-4), px+2) lands on screen at
            // (px+2, gy+gh-4). The label therefore reads upward just right of its line, starting 4
            // px above the plot bottom.
            using (ctx.PushTransform(Matrix.CreateRotation(-Math.PI / 2)))
            {
                ctx.DrawText(ft, new Point(-(gy + gh - 4), px + 2));
            }
        }
    }

    /// <summary>
    /// One label shared by every entry in VerticalMarkers. It is ignored whenever
    /// ChannelRangeMarkers has entries.
    /// </summary>
    public string? VerticalMarkerLabel { get; set; }
    private void DrawVerticalMarkers(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        double vlFontSize = 9 * TextSizeMultiplier;

        // A non-empty channel list replaces the plain marker list entirely; the return below keeps
        // the two from being drawn together.
        if (ChannelRangeMarkers != null && ChannelRangeMarkers.Count > 0)
        {
            foreach (var (xVal, markerColor, label) in ChannelRangeMarkers)
            {
                double nx = XAxis.Normalize(xVal);
                // Both bounds are inclusive, so markers exactly on the frame are still drawn.
                if (nx < 0 || nx > 1) continue;
                double px = gx + nx * gw;
                var pen = new Pen(new SolidColorBrush(markerColor), 1.0, DashStyle.Dash);
                ctx.DrawLine(pen, new Point(px, gy), new Point(px, gy + gh));
                if (string.IsNullOrEmpty(label)) continue;
                var ft = new FormattedText(label, CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Consolas"), vlFontSize,
                    new SolidColorBrush(markerColor));
                using (ctx.PushTransform(Matrix.CreateRotation(-Math.PI / 2)))
                {
                    ctx.DrawText(ft, new Point(-(gy + gh - 4), px + 2));
                }
            }
            return;
        }

        // Fall-through: single vertical-marker list with one shared label.
        if (VerticalMarkers == null || VerticalMarkers.Count == 0) return;
        var legacyPen = new Pen(new SolidColorBrush(VerticalMarkerColor), 1, DashStyle.Dash);
        var legacyBrush = new SolidColorBrush(VerticalMarkerColor);
        foreach (var xVal in VerticalMarkers)
        {
            double nx = XAxis.Normalize(xVal);
            if (nx < 0 || nx > 1) continue;
            double px = gx + nx * gw;
            ctx.DrawLine(legacyPen, new Point(px, gy), new Point(px, gy + gh));
            if (string.IsNullOrEmpty(VerticalMarkerLabel)) continue;
            var ft = new FormattedText(VerticalMarkerLabel, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Consolas"), vlFontSize, legacyBrush);
            using (ctx.PushTransform(Matrix.CreateRotation(-Math.PI / 2)))
            {
                ctx.DrawText(ft, new Point(-(gy + gh - 4), px + 2));
            }
        }
    }

    private void DrawWindowMarkers(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (WindowMarkerC == null && WindowMarkerD == null) return;
        var pen = new Pen(new SolidColorBrush(WindowMarkerColor), 2.0);
        var labelBrush = new SolidColorBrush(WindowMarkerColor);
        double fontSize = 11 * TextSizeMultiplier;

        void DrawMarker(double xVal, string label)
        {
            double nx = XAxis.Normalize(xVal);
            // Markers up to 5 percent of the span outside the view are pinned to the nearest edge.
            // For example, 1.03 is drawn at the right edge, while 1.06 is skipped.
            if (nx < -0.05 || nx > 1.05) return;
            double px = gx + Math.Clamp(nx, 0, 1) * gw;
            ctx.DrawLine(pen, new Point(px, gy), new Point(px, gy + gh));
            var ft = new FormattedText(label, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Consolas", FontStyle.Normal, FontWeight.Bold),
                fontSize, labelBrush);
            ctx.DrawText(ft, new Point(px + 3, gy + 2));
        }

        if (WindowMarkerC.HasValue) DrawMarker(WindowMarkerC.Value, "C");
        if (WindowMarkerD.HasValue) DrawMarker(WindowMarkerD.Value, "D");
    }

    /// <summary>
    /// Draw X and Y cursor lines with name labels and coordinates.
    /// </summary>
    private void DrawCursors(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        var pen = new Pen(new SolidColorBrush(CursorColor), 1, DashStyle.Dash);
        var textBrush = new SolidColorBrush(CursorColor);

        // X cursors — ShowXCursors is the sole gate.
        if (ShowXCursors)
        {
            double cursorFontSize = 9 * TextSizeMultiplier;
            // Cursor label rows are stacked upward from 2 px above the plot top, into the space
            // MarginTop reserves.
            double labelY = gy - 2;

            bool drawXa = CursorAx.HasValue;
            bool drawXb = CursorBx.HasValue;

            // Compute positions for both cursor lines and their labels
            double xaX = 0, xbX = 0;
            double labelStartA = 0, labelEndA = 0;
            double labelStartB = 0, labelEndB = 0;

            if (drawXa)
            {
                // A cursor outside the visible range is drawn on the nearest edge, while its label
                // still shows the real value.
                double xfA = Math.Clamp(XAxis.Normalize(CursorAx!.Value), 0, 1);
                xaX = gx + xfA * gw;
                ctx.DrawLine(pen, new Point(xaX, gy), new Point(xaX, gy + gh));
                // This text is only measured, to find the label's horizontal extent.
                // DrawCursorLabel draws the name box and value text separately, at roughly this
                // width.
                string xaText = "XA " + XAxis.FormatCursorTick(CursorAx!.Value);
                var xaTf = new FormattedText(xaText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, cursorFontSize, textBrush);
                labelStartA = xaX - xaTf.Width / 2;
                labelEndA = labelStartA + xaTf.Width;
            }

            if (drawXb)
            {
                double xfB = Math.Clamp(XAxis.Normalize(CursorBx!.Value), 0, 1);
                xbX = gx + xfB * gw;
                ctx.DrawLine(pen, new Point(xbX, gy), new Point(xbX, gy + gh));
                string xbText = "XB " + XAxis.FormatCursorTick(CursorBx!.Value);
                var xbTf = new FormattedText(xbText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, cursorFontSize, textBrush);
                labelStartB = xbX - xbTf.Width / 2;
                labelEndB = labelStartB + xbTf.Width;
            }

            // Measure label heights for row positioning
            var sampleTf = new FormattedText("Xy", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, cursorFontSize, textBrush);
            // Each label row is the measured text height plus 6 px. MarginTop estimates the same
            // row as 1.3 × the font size plus 6.
            double labelRowH = sampleTf.Height + 6;

            // Row A: standard row just above the plot
            // Row B: one row above Row A (only when both labels would overlap horizontally)
            double rowA = labelY - labelRowH;
            double rowB = rowA - labelRowH;     // pushed row (one above)
            double yA = rowA, yB = rowA;

            if (drawXa && drawXb)
            {
                // Labels count as overlapping when their extents come within 4 px. For example, A
                // spanning 100..160 and B spanning 150..210 gives 100 < 214 and 150 < 164, so one
                // label moves up a row.
                bool overlapAB = labelStartA < labelEndB + 4 && labelStartB < labelEndA + 4;

                if (overlapAB)
                {
                    // While XB is being dragged it keeps row A and XA moves up; otherwise XB moves up.
                    bool pushAInstead = _dragging == DragTarget.BX;
                    if (pushAInstead) { yA = rowB; yB = rowA; } else { yB = rowB; yA = rowA; }
                }
            }

            if (drawXa) DrawCursorLabel(ctx, "XA", XAxis.FormatCursorTick(CursorAx!.Value), labelStartA, yA, cursorFontSize, textBrush);
            if (drawXb) DrawCursorLabel(ctx, "XB", XAxis.FormatCursorTick(CursorBx!.Value), labelStartB, yB, cursorFontSize, textBrush);
        }

        // Y cursors
        if (ShowYCursors)
        {
            double cursorFontSize = 9 * TextSizeMultiplier;
            double lineYA = 0;
            if (CursorAy.HasValue)
            {
                double yfA = Math.Clamp(YAxis.Normalize(CursorAy!.Value), 0, 1);
                lineYA = YAxis.PixelYForNormalized(yfA, gy, gh);
                ctx.DrawLine(pen, new Point(gx, lineYA), new Point(gx + gw, lineYA));
            }
            double lineYB = 0;
            bool drawYb = CursorBy.HasValue;
            if (drawYb)
            {
                double yfB = Math.Clamp(YAxis.Normalize(CursorBy!.Value), 0, 1);
                lineYB = YAxis.PixelYForNormalized(yfB, gy, gh);
                ctx.DrawLine(pen, new Point(gx, lineYB), new Point(gx + gw, lineYB));
            }

            // "YB" is measured to size the label boxes. Row height is the text height plus 3 px,
            // and box width is the text width plus 8 px.
            var sampleTfY = new FormattedText("YB", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, cursorFontSize, textBrush);
            double rowH = sampleTfY.Height + 3;
            double labelW = sampleTfY.Width + 8;
            double? yaLabel = CursorAy.HasValue ? lineYA : null;
            double? ybLabel = CursorBy.HasValue ? lineYB : null;

            // Y-label placement to the right of the plot; the last flag is
            // false while YB is being dragged.
            var plotRight = gx + gw + 3;
            // The helper gets both line positions (null when a cursor is unset), the box size, the
            // plot's vertical bounds, and the space between the plot's right edge and the control
            // edge. It returns each label's top and left; a null top means that label is not
            // drawn. The last argument is false only while YB is being dragged.
            var (yaLabelTop, ybLabelTop, yaLabelX, ybLabelX) = YCursorLabelLayout.Place(
                yaLabel, ybLabel,
                rowH, labelW,
                gy, gy + gh,
                plotRight, Bounds.Width,
                _dragging != DragTarget.BY);

            if (CursorAy.HasValue && yaLabelTop is { } yaPos)
                DrawCursorLabel(ctx, "YA", "", yaLabelX, yaPos, cursorFontSize, textBrush);
            if (CursorBy.HasValue && ybLabelTop is { } ybPos)
                DrawCursorLabel(ctx, "YB", "", ybLabelX, ybPos, cursorFontSize, textBrush);
        }

        // Slope/delta line through XA@YA and XB@YB (when both X and Y cursors are placed)
        if (ShowSlope && CursorAx.HasValue && CursorAy.HasValue && CursorBx.HasValue && CursorBy.HasValue)
        {
            var deltaPen = new Pen(new SolidColorBrush(CursorColor), 1.5, DashStyle.Dash);
            double x1 = gx + XAxis.Normalize(CursorAx!.Value) * gw;
            double y1 = YAxis.PixelYFor(CursorAy!.Value, gy, gh);
            double x2 = gx + XAxis.Normalize(CursorBx!.Value) * gw;
            double y2 = YAxis.PixelYFor(CursorBy!.Value, gy, gh);
            ctx.DrawLine(deltaPen, new Point(x1, y1), new Point(x2, y2));
        }
    }

    private void DrawAxisLabels(DrawingContext ctx, double gx, double gy, double gw, double gh, double w, double h)
    {
        if (ChromeMinimal) return;

        var textBrush = new SolidColorBrush(TextColor);
        double xLabelFontSize = 12 * TextSizeMultiplier;
        double yLabelFontSize = 12 * TextSizeMultiplier;

        // The resolved label is drawn centred under the plot, below the tick labels. The "0" tick
        // sample gives their height, plus an 8 px gap.
        var xLabel = XAxis.ResolvedLabel;
        double xLabelWidth = MeasureLabelWithSubscripts(xLabel, xLabelFontSize);
        double xLabelX = gx + gw / 2 - xLabelWidth / 2;
        var testTick = new FormattedText("0", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, 11 * TextSizeMultiplier, textBrush);
        double xLabelY = gy + gh + testTick.Height + 8;
        DrawLabelWithSubscripts(ctx, xLabel, xLabelX, xLabelY, xLabelFontSize, textBrush);

        // Y-axis label — rotated 90° counter-clockwise, centred on the plot height,
        // 3px from the left edge.
        var yLabel = YAxis.ResolvedLabel;
        double yLabelWidth = MeasureLabelWithSubscripts(yLabel, yLabelFontSize);
        // With the -90 degree rotation, the local point (x, 3) maps to the screen point (3, -x).
        // Passing x = -(gy + gh/2 + width/2) centres the upward-reading label on the plot height.
        using (ctx.PushTransform(Matrix.CreateRotation(-Math.PI / 2)))
        {
            double yLabelRotatedX = -(gy + gh / 2 + yLabelWidth / 2);
            DrawLabelWithSubscripts(ctx, yLabel, yLabelRotatedX, 3, yLabelFontSize, textBrush);
        }
    }

    // Parse a label with inline subscripts into segments.
    // Accepts _{...} custom subscripts and plain pairs like VCE, IB, IC, ID, IE.
    private static List<(string text, bool subscript)> ParseSubscripts(string label)
    {
        var segments = new List<(string, bool)>();
        // Custom _{...} syntax
        if (label.Contains("_{"))
        {
            int i = 0;
            while (i < label.Length)
            {
                int ul = label.IndexOf("_{", i);
                if (ul < 0) { segments.Add((label[i..], false)); break; }
                if (ul > i) segments.Add((label[i..ul], false));
                int end = label.IndexOf('}', ul + 2);
                if (end < 0) { segments.Add((label[ul..], false)); break; }
                segments.Add((label[(ul + 2)..end], true));
                i = end + 1;
            }
            return segments;
        }
        // Plain subscript pairs — base letter + subscript letters (VCE, IB, IC, etc.)
        string[] pairs = { "VCE", "VBE", "VDS", "VGS", "VEB", "VBC", "VSD", "VSG", "IC", "IB", "IE", "ID", "IG", "IS" };
        string remaining = label;
        while (remaining.Length > 0)
        {
            // Try to extract a pair like VCE starting at position 0
            bool found = false;
            foreach (var pair in pairs)
            {
                if (remaining.StartsWith(pair, StringComparison.Ordinal))
                {
                    segments.Add((pair[..1], false));   // base letter
                    segments.Add((pair[1..], true));    // subscript
                    remaining = remaining[pair.Length..];
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                // Accumulate text until the next position where a pair starts
                int j = 1; // skip first char (guaranteed not a pair start because we checked above)
                while (j < remaining.Length)
                {
                    bool isStart = false;
                    foreach (var pair in pairs)
                    {
                        if (j + pair.Length <= remaining.Length &&
                            remaining.AsSpan(j, pair.Length).SequenceEqual(pair.AsSpan()))
                        {
                            isStart = true;
                            break;
                        }
                    }
                    if (isStart) break;
                    j++;
                }
                segments.Add((remaining[..j], false));
                remaining = remaining[j..];
            }
        }
        return segments;
    }

    /// <summary>
    /// The segment widths must match DrawLabelWithSubscripts exactly: subscripts at 70 percent
    /// size, same typeface, widths summed. Otherwise the centred axis labels drift.
    /// </summary>
    private static double MeasureLabelWithSubscripts(string label, double fontSize)
    {
        var segments = ParseSubscripts(label);
        double total = 0;
        foreach (var (text, sub) in segments)
        {
            double size = sub ? fontSize * 0.7 : fontSize;
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, size, Brushes.White);
            total += ft.Width;
        }
        return total;
    }

    private static void DrawLabelWithSubscripts(DrawingContext ctx, string label, double x, double y, double fontSize, IBrush brush)
    {
        var segments = ParseSubscripts(label);
        double cx = x;
        // Subscripts are shifted down by 30 percent of the full-size height of "X", measured once
        // per label.
        double subYBase = new FormattedText("X", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, fontSize, brush).Height * 0.3;
        foreach (var (text, sub) in segments)
        {
            double size = sub ? fontSize * 0.7 : fontSize;
            double yOff = sub ? subYBase : 0;
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, size, brush);
            ctx.DrawText(ft, new Point(cx, y + yOff));
            cx += ft.Width;
        }
    }

    public bool ShowTitleBox { get; set; } = true;
    public string TitleFallback { get; set; } = "";

    /// <summary>
    /// Only the name sits inside the translucent rounded box. The value, led by a space, is drawn
    /// unboxed 2 px to the right of it.
    /// </summary>
    private void DrawCursorLabel(DrawingContext ctx, string name, string value, double x, double y, double fontSize, IBrush brush)
    {
        var nameFt = new FormattedText(name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, fontSize, brush);
        double pad = 3;
        double boxWidth = nameFt.Width + pad * 2;
        double boxHeight = nameFt.Height + pad;

        // Background box
        var boxBrush = new SolidColorBrush(Color.Parse("#80000000"));
        var boxPen = new Pen(brush, 0.5);
        ctx.DrawRectangle(boxBrush, boxPen, new Rect(x, y, boxWidth, boxHeight), 2, 2);

        // Text
        ctx.DrawText(nameFt, new Point(x + pad, y + pad / 2));
        var valFt = new FormattedText(" " + value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, fontSize, brush);
        ctx.DrawText(valFt, new Point(x + boxWidth + 2, y + pad / 2));
    }

    /// <summary>Raised when the graph title box is double-clicked.</summary>
    public event EventHandler? TitleClicked;

    // Track last title box rect for hit-testing
    private Rect? _lastTitleBoxRect;

    private void DrawTitle(DrawingContext ctx, double gx, double gy, double gw)
    {
        // Clearing the cached rectangle when the box is hidden stops clicks on the empty area from
        // being taken as title clicks.
        if (!ShowTitleBox) { _lastTitleBoxRect = null; return; }

        string text;
        bool italic;
        // A set GraphTitle is drawn in white. Otherwise TitleFallback, or a double-click hint when
        // that is empty too, is drawn in grey.
        if (!string.IsNullOrEmpty(GraphTitle))
        {
            text = GraphTitle;
            italic = false;
        }
        else if (!string.IsNullOrEmpty(TitleFallback))
        {
            text = TitleFallback;
            italic = true;
        }
        else
        {
            text = "(double-click to set title)";
            italic = true;
        }

        double fontSize = 12 * TextSizeMultiplier;
        var brush = new SolidColorBrush(italic ? Color.Parse("#757575") : Color.Parse("#FFFFFF"));
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, SansTypeface, fontSize, brush);

        double padX = 10, padY = 3;
        double boxW = ft.Width + padX * 2;
        double boxH = ft.Height + padY * 2;
        double boxX = gx + gw / 2 - boxW / 2;
        double boxY = gy + 6;

        // Cache rect for hit-testing
        _lastTitleBoxRect = new Rect(boxX, boxY, boxW, boxH);

        var bgBrush = new SolidColorBrush(Color.Parse("#80000000"));
        var bgPen = new Pen(new SolidColorBrush(Color.Parse("#008800")), 1);
        ctx.DrawRectangle(bgBrush, bgPen, _lastTitleBoxRect.Value, 3, 3);
        ctx.DrawText(ft, new Point(boxX + padX, boxY + padY));
    }

    /// <summary>Sets default cursor positions — 1/3 and 2/3 through the axis range.</summary>
    public void InitDefaultCursorPositions(bool forX, bool forY)
    {
        if (forX)
        {
            // For an axis running 0 to 9 the cursors land at 3 and 6. Nothing repaints and
            // CursorMoved is not raised, so the caller must do both.
            double range = XAxis.Max - XAxis.Min;
            CursorAx = XAxis.Min + range / 3.0;
            CursorBx = XAxis.Min + range * 2.0 / 3.0;
        }
        if (forY)
        {
            double range = YAxis.Max - YAxis.Min;
            CursorAy = YAxis.Min + range / 3.0;
            CursorBy = YAxis.Min + range * 2.0 / 3.0;
        }
    }

    // ===== Pointer events (cursor drag / zoom) =====

    private enum DragTarget { None, AX, BX, AY, BY }

    /// <summary>
    /// Must match the rectangle Render computes: same margins, the same 70 px right reserve for
    /// legend mode 2, and the same key row for mode 1. If the two differ, clicks and drags map to
    /// the wrong data values.
    /// </summary>
    private (double gx, double gy, double gw, double gh) GetGraphArea()
    {
        var bounds = Bounds;
        double marginL = MarginLeft;
        double marginT = MarginTop;
        double marginR = MarginRight;
        if (GraphKeysMode == 2 && StepLabels is { Length: > 0 })
            marginR = Math.Max(MarginRight, 70);

        double keyBottomMargin = 0;
        if (GraphKeysMode == 1 && StepLabels is { Length: > 0 })
        {
            var keyLabelMeasure = new FormattedText("Xy", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Consolas", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                9 * TextSizeMultiplier, new SolidColorBrush(Colors.White));
            double keyFontSize = Math.Max(8 * TextSizeMultiplier, keyLabelMeasure.Height);
            keyBottomMargin = 4 + keyFontSize + 4;
        }

        double gx = marginL;
        double gy = marginT;
        double gw = bounds.Width - MarginLeft - marginR;
        double gh = bounds.Height - MarginTop - MarginBottom - keyBottomMargin;
        return (gx, gy, gw, gh);
    }

    /// <summary>
    /// Pointer presses are claimed in this order: title box, XA, XB, YA, YB, then the start of a
    /// zoom box. The first match returns, so when two cursors overlap, the A cursor is grabbed.
    /// </summary>
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var pos = e.GetPosition(this);
        var (gx, gy, gw, gh) = GetGraphArea();
        if (gw <= 0 || gh <= 0) return;

        // Check if double-clicking on title text box
        if (_lastTitleBoxRect is { } titleRect && titleRect.Contains(pos))
        {
            if (e.ClickCount >= 2)
                TitleClicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // Taking focus here lets arrow keys reach HandleArrowKeys after any click on the plot.
        Focus();

        _dragging = DragTarget.None;

        // Check X cursors first
        if (ShowXCursors)
        {
            double cursorFontSize = 9 * TextSizeMultiplier;

            if (CursorAx.HasValue)
            {
                double xfA = Math.Clamp(XAxis.Normalize(CursorAx.Value), 0, 1);
                double xaPixelX = gx + xfA * gw;

                // A press grabs the cursor within 5 px of its line, or within 40 px of it in the
                // label band just above the plot top.
                bool nearLine = Math.Abs(pos.X - xaPixelX) <= 5;
                bool nearLabel = Math.Abs(pos.X - xaPixelX) <= 40 && pos.Y >= gy - cursorFontSize - 4 && pos.Y <= gy;

                if (nearLine || nearLabel)
                {
                    _dragging = DragTarget.AX;
                    _lastActiveCursor = DragTarget.AX;
                    Focus();
                    e.Handled = true;
                    return;
                }
            }

            if (CursorBx.HasValue)
            {
                double xfB = Math.Clamp(XAxis.Normalize(CursorBx.Value), 0, 1);
                double xbPixelX = gx + xfB * gw;

                bool nearLine = Math.Abs(pos.X - xbPixelX) <= 5;
                bool nearLabel = Math.Abs(pos.X - xbPixelX) <= 40 && pos.Y >= gy - cursorFontSize - 4 && pos.Y <= gy;

                if (nearLine || nearLabel)
                {
                    _dragging = DragTarget.BX;
                    _lastActiveCursor = DragTarget.BX;
                    Focus();
                    e.Handled = true;
                    return;
                }
            }
        }
        // Y cursors
        if (ShowYCursors)
        {
            if (CursorAy.HasValue)
            {
                double yfA = Math.Clamp(YAxis.Normalize(CursorAy.Value), 0, 1);
                double yPixel = YAxis.PixelYForNormalized(yfA, gy, gh);

                bool nearLine = Math.Abs(pos.Y - yPixel) <= 5;
                // Y cursors can also be grabbed within 8 px of their line in a 30 px strip right
                // of the plot, where their labels sit.
                bool nearLabel = Math.Abs(pos.Y - yPixel) <= 8 && pos.X >= gx + gw && pos.X <= gx + gw + 30;

                if (nearLine || nearLabel)
                {
                    _dragging = DragTarget.AY;
                    _lastActiveCursor = DragTarget.AY;
                    Focus();
                    e.Handled = true;
                    return;
                }
            }

            if (CursorBy.HasValue)
            {
                double yfB = Math.Clamp(YAxis.Normalize(CursorBy.Value), 0, 1);
                double yPixel = YAxis.PixelYForNormalized(yfB, gy, gh);

                bool nearLine = Math.Abs(pos.Y - yPixel) <= 5;
                bool nearLabel = Math.Abs(pos.Y - yPixel) <= 8 && pos.X >= gx + gw && pos.X <= gx + gw + 30;

                if (nearLine || nearLabel)
                {
                    _dragging = DragTarget.BY;
                    _lastActiveCursor = DragTarget.BY;
                    Focus();
                    e.Handled = true;
                    return;
                }
            }
        }

        // Zoom start
        if (ZoomMode && pos.X >= gx && pos.X <= gx + gw && pos.Y >= gy && pos.Y <= gy + gh)
        {
            _zoomDragging = true;
            _zoomStart = pos;
            _zoomEnd = pos;
            e.Handled = true;
        }
    }

    // Last active drag target used for arrow-key focus memory
    private DragTarget _lastActiveCursor = DragTarget.None;

    /// <summary>
    /// Arrow-key cursor nudge: the last-dragged cursor is moved, with the
    /// step chosen by <see cref="CursorKeyDispatcher"/> (Shift selects the coarse step).
    /// </summary>
    private void HandleArrowKeys(object? sender, KeyEventArgs e)
    {
        // Which cursor moves is remembered from the last press that grabbed one. Releasing the
        // drag does not clear it, so arrow keys keep steering the last cursor used.
        if (e.Handled) return;
        var key = e.Key switch
        {
            Key.Left => CursorKey.Left,
            Key.Right => CursorKey.Right,
            Key.Up => CursorKey.Up,
            Key.Down => CursorKey.Down,
            _ => CursorKey.None,
        };
        if (key == CursorKey.None) return;

        // Before any cursor has been grabbed, focus is null and CursorKeyDispatcher.Map decides
        // what the key does.
        CursorId? focus = _lastActiveCursor switch
        {
            DragTarget.AX => CursorId.XA,
            DragTarget.BX => CursorId.XB,
            DragTarget.AY => CursorId.YA,
            DragTarget.BY => CursorId.YB,
            _ => null,
        };
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var nudge = CursorKeyDispatcher.Map(key, shift, focus);
        // With no nudge, the key is left unhandled so it can go on to other controls. Otherwise a
        // non-zero sample step means an X move, and anything else a Y move by a fraction of the
        // span.
        if (nudge is null) return;

        // Dispatch as X-sample or Y-fraction nudge.
        if (nudge.Value.XSamples != 0) NudgeX(nudge.Value.Cursor, nudge.Value.XSamples);
        else NudgeY(nudge.Value.Cursor, nudge.Value.YFraction);
        e.Handled = true;
    }

    private void NudgeX(CursorId which, int direction)
    {
        // X nudges step along the sample positions of the first trace only; with no traces, an
        // empty array is passed. Keyboard moves affect just the chosen cursor, because
        // XCursorsLocked and YCursorsLocked apply only to dragging.
        double[] xdata = GetTraces().Count > 0 ? GetTraces()[0].Item1 : Array.Empty<double>();
        if (which == CursorId.XA && CursorAx.HasValue)
        {
            double newVal = CursorNudgeHelper.NudgeXBySample(CursorAx.Value, xdata, direction);
            CursorAx = newVal;
            CursorMoved?.Invoke(CursorId.XA, newVal);
        }
        else if (which == CursorId.XB && CursorBx.HasValue)
        {
            double newVal = CursorNudgeHelper.NudgeXBySample(CursorBx.Value, xdata, direction);
            CursorBx = newVal;
            CursorMoved?.Invoke(CursorId.XB, newVal);
        }
        InvalidateVisual();
    }

    private void NudgeY(CursorId which, double fraction)
    {
        if (which == CursorId.YA && CursorAy.HasValue)
        {
            // Y nudges move by a fraction of the currently visible Y span, so steps grow and
            // shrink with the zoom.
            double newVal = CursorNudgeHelper.NudgeYByFraction(
                CursorAy.Value, YAxis.Min, YAxis.Max, fraction);
            CursorAy = newVal;
            CursorMoved?.Invoke(CursorId.YA, newVal);
        }
        else if (which == CursorId.YB && CursorBy.HasValue)
        {
            double newVal = CursorNudgeHelper.NudgeYByFraction(
                CursorBy.Value, YAxis.Min, YAxis.Max, fraction);
            CursorBy = newVal;
            CursorMoved?.Invoke(CursorId.YB, newVal);
        }
        InvalidateVisual();
    }

    /// <summary>Snaps an X-cursor value to the nearest trace sample within
    /// <see cref="CursorSnapPixels"/> on screen. Returns the raw value unchanged
    /// when snapping is disabled.</summary>
    private double SnapXToSample(double rawVal, double plotWidthPx)
    {
        // Snapping is off at zero or below. Otherwise the helper gets every trace, the visible X
        // range and the plot width to turn the pixel threshold into a data distance.
        if (CursorSnapPixels <= 0) return rawVal;
        return CursorSnapHelper.SnapToNearestSample(
            rawVal, GetTraces(), XAxis.Min, XAxis.Max, plotWidthPx, CursorSnapPixels);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // A zoom drag takes priority: it only moves the box end and repaints; cursors are never
        // moved at the same time.
        if (_zoomDragging)
        {
            _zoomEnd = e.GetPosition(this);
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        if (_dragging == DragTarget.None) return;

        var pos = e.GetPosition(this);
        var (gx, gy, gw, gh) = GetGraphArea();
        if (gw <= 0 || gh <= 0) return;

        // Locked cursor pairs move together by the same delta.
        switch (_dragging)
        {
            case DragTarget.AX:
                {
                    // The pointer is clamped to the plot before conversion, so dragging past an
                    // edge parks the cursor at the axis limit. For example, gx 35, gw 355 and
                    // pointer x 212.5 give 0.5, the middle of the range.
                    double normX = Math.Clamp((pos.X - gx) / gw, 0, 1);
                    double newVal = SnapXToSample(XAxis.Denormalize(normX), gw);
                    if (XCursorsLocked && CursorAx.HasValue && CursorBx.HasValue)
                    {
                        // Locked pairs keep their spacing. With A at 1 and B at 3, dragging A to
                        // 1.5 moves B to 3.5. The partner is neither clamped nor snapped, so it
                        // can end up outside the visible range.
                        double delta = newVal - CursorAx.Value;
                        CursorAx = newVal;
                        CursorBx = CursorBx.Value + delta;
                        CursorMoved?.Invoke(CursorId.XA, CursorAx.Value);
                        CursorMoved?.Invoke(CursorId.XB, CursorBx.Value);
                    }
                    else
                    {
                        CursorAx = newVal;
                        CursorMoved?.Invoke(CursorId.XA, CursorAx.Value);
                    }
                    break;
                }
            case DragTarget.BX:
                {
                    double normX = Math.Clamp((pos.X - gx) / gw, 0, 1);
                    double newVal = SnapXToSample(XAxis.Denormalize(normX), gw);
                    if (XCursorsLocked && CursorAx.HasValue && CursorBx.HasValue)
                    {
                        double delta = newVal - CursorBx.Value;
                        CursorBx = newVal;
                        CursorAx = CursorAx.Value + delta;
                        CursorMoved?.Invoke(CursorId.XB, CursorBx.Value);
                        CursorMoved?.Invoke(CursorId.XA, CursorAx.Value);
                    }
                    else
                    {
                        CursorBx = newVal;
                        CursorMoved?.Invoke(CursorId.XB, CursorBx.Value);
                    }
                    break;
                }
            case DragTarget.AY:
                {
                    // Screen y grows downward, so the fraction is flipped. For example, gy 40, gh
                    // 200 and pointer y 90 give 1 - 0.25 = 0.75 of the span from the bottom.
                    double normY = Math.Clamp(1.0 - (pos.Y - gy) / gh, 0, 1);
                    double newVal = YAxis.Denormalize(normY);
                    if (YCursorsLocked && CursorAy.HasValue && CursorBy.HasValue)
                    {
                        double delta = newVal - CursorAy.Value;
                        CursorAy = newVal;
                        CursorBy = CursorBy.Value + delta;
                        CursorMoved?.Invoke(CursorId.YA, CursorAy.Value);
                        CursorMoved?.Invoke(CursorId.YB, CursorBy.Value);
                    }
                    else
                    {
                        CursorAy = newVal;
                        CursorMoved?.Invoke(CursorId.YA, CursorAy.Value);
                    }
                    break;
                }
            case DragTarget.BY:
                {
                    double normY = Math.Clamp(1.0 - (pos.Y - gy) / gh, 0, 1);
                    double newVal = YAxis.Denormalize(normY);
                    if (YCursorsLocked && CursorAy.HasValue && CursorBy.HasValue)
                    {
                        double delta = newVal - CursorBy.Value;
                        CursorBy = newVal;
                        CursorAy = CursorAy.Value + delta;
                        CursorMoved?.Invoke(CursorId.YB, CursorBy.Value);
                        CursorMoved?.Invoke(CursorId.YA, CursorAy.Value);
                    }
                    else
                    {
                        CursorBy = newVal;
                        CursorMoved?.Invoke(CursorId.YB, CursorBy.Value);
                    }
                    break;
                }
        }

        // Repaints once after either branch, so the cursor lines and the label row choice follow
        // the pointer.
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_zoomDragging)
        {
            _zoomDragging = false;
            _zoomEnd = e.GetPosition(this);

            var (gx, gy, gw, gh) = GetGraphArea();
            if (gw > 0 && gh > 0)
            {
                _zoomEnd = new Point(Math.Clamp(_zoomEnd.X, gx, gx + gw), Math.Clamp(_zoomEnd.Y, gy, gy + gh));
                double dataX1 = PixelToDataX(_zoomStart.X, gx, gw);
                double dataX2 = PixelToDataX(_zoomEnd.X, gx, gw);
                double dataY1 = PixelToDataY(_zoomStart.Y, gy, gh);
                double dataY2 = PixelToDataY(_zoomEnd.Y, gy, gh);

                // Only zoom if the box is large enough
                if (Math.Abs(_zoomEnd.X - _zoomStart.X) > 5 && Math.Abs(_zoomEnd.Y - _zoomStart.Y) > 5)
                {
                    // The box must be more than 5 px in both directions. A smaller drag, such as a
                    // plain click, just repaints to remove the rubber band without zooming.
                    ZoomTo(dataX1, dataX2, dataY1, dataY2);
                }
                else
                {
                    InvalidateVisual();
                }
            }
            e.Handled = true;
            return;
        }
        if (_dragging != DragTarget.None)
        {
            // Releasing ends the drag but keeps _lastActiveCursor, so arrow keys still steer the
            // cursor just released.
            _dragging = DragTarget.None;
            e.Handled = true;
        }
    }

    /// <summary>Returns a list of (X, Y) data arrays for each trace.</summary>
    public IReadOnlyList<(double[] X, double[] Y)> GetTraces()
        => _traces.Select(t => (t.X, t.Y)).ToList();

    // ===== Graph keys =====

    private void DrawGraphKeys(DrawingContext ctx, double gx, double gy, double gw, double gh, double w, double h)
    {
        // Nothing is drawn with the key mode off, no labels, or no traces. Each mode pairs label i
        // with trace i.
        if (GraphKeysMode == 0 || StepLabels == null || StepLabels.Length == 0 || _traces.Count == 0) return;

        double keyFontSize = 9 * TextSizeMultiplier;

        if (GraphKeysMode == 2)
        {
            // Labels in the right margin, level with each trace's rightmost point,
            // pushed down where they would overlap.
            var rows = new List<(int Index, double Top, double Height)>();
            // Mode 2 places each label level with the trace point that is furthest right on
            // screen. Normalised X is compared, so a reversed axis still picks the visually
            // rightmost point.
            for (int i = 0; i < _traces.Count && i < StepLabels.Length; i++)
            {
                var trace = _traces[i];
                if (trace.X.Length < 2) continue;

                int rightmost = 0;
                double maxNormX = XAxis.Normalize(trace.X[0]);
                for (int j = 1; j < trace.X.Length; j++)
                {
                    double nx = XAxis.Normalize(trace.X[j]);
                    if (nx > maxNormX) { maxNormX = nx; rightmost = j; }
                }

                double normY = YAxis.Normalize(trace.Y[rightmost]);
                double py = YAxis.PixelYForNormalized(normY, gy, gh);
                py = Math.Clamp(py, gy, gy + gh);
                // This text is only measured for its height; it is rebuilt when the rows are drawn
                // after sorting.
                var ft = new FormattedText(StepLabels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    MonoTypeface, keyFontSize, new SolidColorBrush(trace.Color));
                rows.Add((i, py - ft.Height / 2, ft.Height));
            }

            // Rows are sorted top to bottom, then any row within 2 px of the one above is pushed
            // down. For example, rows at 100 and 105, both 12 px high, become 100 and 114.
            rows.Sort((a, b) => a.Top.CompareTo(b.Top));
            for (int i = 1; i < rows.Count; i++)
            {
                double prevBottom = rows[i - 1].Top + rows[i - 1].Height;
                if (rows[i].Top - prevBottom < 2)
                {
                    var row = rows[i];
                    row.Top = prevBottom + 2;
                    rows[i] = row;
                }
            }

            double labelX = gx + gw + 4;
            foreach (var (index, top, height) in rows)
            {
                var brush = new SolidColorBrush(_traces[index].Color);
                var ft = new FormattedText(StepLabels[index], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    MonoTypeface, keyFontSize, brush);
                // Each row is finally kept inside the plot's vertical span. This clamp can pull
                // pushed-down rows near the bottom back over one another.
                double labelY = Math.Max(gy, Math.Min(top, gy + gh - height));
                ctx.DrawText(ft, new Point(labelX, labelY));
            }
        }
        else if (GraphKeysMode == 1)
        {
            // One centred row of coloured squares + labels below the x-axis label.
            double axisLabelFontSize = 12 * TextSizeMultiplier;
            var axisLabelMeasure = new FormattedText("X", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                SansTypeface, axisLabelFontSize, Brushes.White);
            var tickMeasure = new FormattedText("0", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                MonoTypeface, 11 * TextSizeMultiplier, Brushes.White);
            // The key row sits under the x-axis label: tick label height plus 8 px, as in
            // DrawAxisLabels, then the axis label height plus 4 px.
            double rowY = gy + gh + tickMeasure.Height + 8 + axisLabelMeasure.Height + 4;
            double swatchSize = 8 * TextSizeMultiplier;
            double swatchGap = 6;
            double itemGap = 12;
            double totalWidth = 0;

            var items = new List<(string Label, Color Colour, double Width)>();
            for (int i = 0; i < _traces.Count && i < StepLabels.Length; i++)
            {
                var ft = new FormattedText(StepLabels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    MonoTypeface, keyFontSize, Brushes.White);
                items.Add((StepLabels[i], _traces[i].Color, ft.Width));
                totalWidth += swatchSize + swatchGap + ft.Width + itemGap;
            }
            // Every item added one trailing gap, and the last one is removed. For example, labels
            // 30 and 40 px wide with 8 px swatches give 56 + 66 - 12 = 110 px.
            totalWidth -= itemGap;

            double startX = gx + gw / 2 - totalWidth / 2;
            // A row wider than the plot starts at its left edge instead of centring, and runs on
            // past the right edge.
            if (startX < gx) startX = gx;
            double x = startX;
            foreach (var (label, colour, width) in items)
            {
                ctx.DrawRectangle(new SolidColorBrush(colour), null, new Rect(x, rowY, swatchSize, swatchSize));
                var ft = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    MonoTypeface, keyFontSize, new SolidColorBrush(colour));
                ctx.DrawText(ft, new Point(x + swatchSize + swatchGap, rowY - 1));
                x += swatchSize + swatchGap + width + itemGap;
            }
        }
        else if (GraphKeysMode == 3)
        {
            // Floating labels next to each trace's rightmost point.
            for (int i = 0; i < _traces.Count && i < StepLabels.Length; i++)
            {
                var trace = _traces[i];
                if (trace.X.Length < 2) continue;

                int rightmost = 0;
                double maxNormX = XAxis.Normalize(trace.X[0]);
                for (int j = 1; j < trace.X.Length; j++)
                {
                    double nx = XAxis.Normalize(trace.X[j]);
                    if (nx > maxNormX) { maxNormX = nx; rightmost = j; }
                }

                double px = gx + XAxis.Normalize(trace.X[rightmost]) * gw;
                double normY = YAxis.Normalize(trace.Y[rightmost]);
                double py = YAxis.PixelYForNormalized(normY, gy, gh);
                var ft = new FormattedText(StepLabels[i], CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    MonoTypeface, keyFontSize, new SolidColorBrush(trace.Color));
                double labelX = px + 3;
                double labelY = py - ft.Height - 2;
                // A label that would cross the right edge flips to the left of its point, then is
                // kept inside the plot vertically.
                if (labelX + ft.Width > gx + gw)
                    labelX = px - ft.Width - 3;
                labelY = Math.Max(gy, Math.Min(labelY, gy + gh - ft.Height));
                ctx.DrawText(ft, new Point(labelX, labelY));
            }
        }
    }

    private void DrawWatermark(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (WatermarkImage == null) return;

        // Both images are drawn at their natural pixel size, unscaled, anchored 3 px inside the
        // plot's top-right corner.
        double imgW = WatermarkImage.PixelSize.Width;
        double imgH = WatermarkImage.PixelSize.Height;
        double imgX = gx + gw - imgW - 3;
        double imgY = gy + 3;

        // The main image is drawn at 20 percent opacity. The plus image uses the same top-left
        // corner at 40 percent, but only when the main image exists.
        using (ctx.PushOpacity(0.2))
        {
            ctx.DrawImage(WatermarkImage, new Rect(imgX, imgY, imgW, imgH));
        }

        if (WatermarkPlusImage != null)
        {
            double plusW = WatermarkPlusImage.PixelSize.Width;
            double plusH = WatermarkPlusImage.PixelSize.Height;
            using (ctx.PushOpacity(0.4))
            {
                ctx.DrawImage(WatermarkPlusImage, new Rect(imgX, imgY, plusW, plusH));
            }
        }
    }

    private void DrawInfoOverlay(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (InfoDisplayMode == 0 || string.IsNullOrEmpty(InfoText)) return;

        double fontSize = 9 * TextSizeMultiplier;
        var typeface = SansTypeface;
        var textBrush = new SolidColorBrush(Color.Parse("#CCCCCC"));
        var bgBrush = new SolidColorBrush(Color.Parse("#C0000000"));
        string[] lines = InfoText.Split('\n');
        // Line height is estimated as font size + 3 rather than measured. For example, three lines
        // at 9 pt give 12 px each and a 44 px box. The box is the widest line plus 8 px padding on
        // each side.
        double lineHeight = fontSize + 3;
        double boxH = lines.Length * lineHeight + 8;
        double boxW = 0;
        foreach (var line in lines)
        {
            var ft = new FormattedText(line, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, textBrush);
            if (ft.Width > boxW) boxW = ft.Width;
        }
        boxW += 16;

        double boxX, boxY;
        switch (InfoDisplayMode)
        {
            case 1: boxX = gx + gw - boxW - 8; boxY = gy + gh - boxH - 8; break; // bottom-right
            case 2: boxX = gx + 8; boxY = gy + gh - boxH - 8; break;             // bottom-left
            case 3: boxX = gx + 8; boxY = gy + 8; break;                         // top-left
            case 4: boxX = gx + gw - boxW - 8; boxY = gy + 8; break;             // top-right
            // Modes other than 1 to 4 draw nothing, just like mode 0.
            default: return;
        }

        ctx.DrawRectangle(bgBrush, null, new Rect(boxX, boxY, boxW, boxH), 4, 4);
        double textY = boxY + 4;
        foreach (var line in lines)
        {
            // Lines are right-aligned inside the box
            var ft = new FormattedText(line, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, textBrush);
            // Each line is right-aligned 8 px inside the box's right edge.
            ctx.DrawText(ft, new Point(boxX + boxW - 8 - ft.Width, textY));
            textY += lineHeight;
        }
    }

    private void DrawZoomBox(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (!_zoomDragging) return;

        // The rectangle is clamped to the plot so it stays inside even when the pointer leaves.
        // Math.Min and Math.Abs handle a drag in any direction.
        double x1 = Math.Clamp(_zoomStart.X, gx, gx + gw);
        double y1 = Math.Clamp(_zoomStart.Y, gy, gy + gh);
        double x2 = Math.Clamp(_zoomEnd.X, gx, gx + gw);
        double y2 = Math.Clamp(_zoomEnd.Y, gy, gy + gh);

        var fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
        var border = new Pen(new SolidColorBrush(Color.Parse("#FFFFFF")), 1, new DashStyle(new double[] { 4, 4 }, 0));
        ctx.DrawRectangle(fill, border, new Rect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1)));
    }

    private void DrawReferenceLabel(DrawingContext ctx, double gx, double gy, double gw, double gh)
    {
        if (string.IsNullOrEmpty(ReferenceLabel) || _refTraces.Count == 0) return;

        // Grey at alpha 160 keeps the reference caption low-key next to the live data.
        var brush = new SolidColorBrush(Color.FromArgb(160, 128, 128, 128));
        double fontSize = 9 * TextSizeMultiplier;
        var ft = new FormattedText("REF: " + ReferenceLabel, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, MonoTypeface, fontSize, brush);
        ctx.DrawText(ft, new Point(gx + 4, gy + 4));
    }

    private double PixelToDataX(double px, double gx, double gw)
    {
        // Maps through the axis's own scale. For example, gx 35, gw 355, pixel 212.5 and a linear
        // axis of 0..10 give 5.
        double frac = (px - gx) / gw;
        return XAxis.Denormalize(frac);
    }

    private double PixelToDataY(double py, double gy, double gh)
    {
        // The pixel fraction is flipped, so the plot top maps to YAxis.Max and the bottom to
        // YAxis.Min.
        double frac = 1 - (py - gy) / gh;
        return YAxis.Denormalize(frac);
    }

    /// <summary>
    /// Shared by all plots and used for tick, cursor and key text; only axis labels, the title and
    /// the info box use the default sans typeface.
    /// </summary>
    private static readonly Typeface MonoTypeface = new("Consolas", FontStyle.Normal, FontWeight.Normal, FontStretch.Normal);
    private static readonly Typeface SansTypeface = Typeface.Default;

    /// <summary>
    /// Positional record, so SetReferenceOpacity can use `with` to change just the colour. The
    /// arrays are held by reference, and Y is indexed by X's length, so Y must be at least as long
    /// as X.
    /// </summary>
    private record PlotTrace(double[] X, double[] Y, Color Color, float LineWidth, bool ShowMarkers = false, Color[]? MarkerColors = null, string[]? MarkerLabels = null);
}
