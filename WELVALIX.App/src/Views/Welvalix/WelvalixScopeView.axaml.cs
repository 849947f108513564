/*
 * Plots voltage against current for the tested pin. Callers push live sample frames through
 * RenderFrame and store overlay traces (history, golden reference, stored DUT, frozen reference
 * and frozen test) through the Show and Clear methods. Every redraw clears the plot and re-adds
 * whatever overlays are held, in a fixed order, with the live trace last, and each trace is closed
 * by repeating its first sample at its end. The golden reference, or failing that the frozen
 * reference, feeds a rolling-average match readout, which a stored value can override. Attaching
 * starts the comet timer and the recalled-image subscription, detaching stops both, and the host
 * is resized to a square from its parent's size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WELVALIX.App.Controls;
using WELVALIX.Core.UI.Welvalix;
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// VI Scope: the oscilloscope-style X-Y plot of the tested pin's response.
///
/// What this view OWNS:
///   - the live trace, drawn closed, over the golden-reference, captured
///     (DUT), history and frozen overlay traces, each in its theme colour;
///   - the axis configuration from the board's own CONFIG? reply
///     (ApplyConfigReply: XMin/XMax = -/+(vrmV/1000),
///     YMin/YMax = -/+(XMax / resistance), the axis labels and the
///     conditions caption). These ranges are DERIVED from the board's V/R
///     config, not fixed constants;
///   - the pin header, activity label, match readout, history strip,
///     detection blink and comet dot.
/// </summary>
public partial class WelvalixScopeView : UserControl
{
    // WELVALIX's IsScopeFrozen: while frozen the live trace holds still.
    private bool _frozen;

    // The loaded-golden overlay (WELVALIX.DIAG-LOADED-GOLDEN-OVERLAY-DRAW): when
    // set, every redraw draws it in the golden trace colour and the match
    // readout compares against it. ShowGoldenOverlay also sets the scope
    // X/Y ranges from the golden test's own Vrms/R. Null => no golden trace.
    private double[] _goldenV;
    /// <summary>
    /// Paired with _goldenV index for index. DrawGoldenTrace skips a pair whose lengths differ or
    /// are zero, but the pair still serves as the match reference.
    /// </summary>
    private double[] _goldenI;

    // The selected DUT's own stored trace, drawn in the captured-trace colour.
    private double[] _dutV;
    private double[] _dutI;

    // Local result-history display overlay, drawn in the captured-trace
    // colour at half alpha.
    private double[] _histV;
    /// <summary>
    /// Set and cleared together with _histV. DrawHistoryTrace draws this pair underneath every
    /// other trace.
    /// </summary>
    private double[] _histI;

    // V|STRESS frozen reference/test overlay traces (ported WELVALIX.DIAG-FROZEN-TRACE):
    // local UI state, not instrument state. Drawn after the other overlays, always
    // CLOSED (past the last sample back to the first) like the live trace: the
    // reference in the golden colour, the test in the captured colour.
    private double[] _frozenRefV;
    /// <summary>
    /// ShowFrozenReference sets this together with _frozenRefV. Both must be non-null for the pair
    /// to become the match reference when no golden is held.
    /// </summary>
    private double[] _frozenRefI;
    private double[] _frozenTestV;
    private double[] _frozenTestI;

    // Scan-Bench device-detection blink (ported WELVALIX.DIAG-SAWTOOTH-FLASH): a black
    // overlay shown briefly when a DUT is physically detected, then hidden.
    // Created in the constructor.
    private Border _blinkOverlay;
    /// <summary>
    /// Replaced on every Blink. The previous instance is stopped first, so only one pending hide
    /// ever exists.
    /// </summary>
    private DispatcherTimer _blinkTimer;

    // WELVALIX's BeginDotTrace/StopDotTrace comet (ViScopeControl): a small dot
    // that walks the live trace while the view is attached, shown only while
    // the comet preference is enabled. Position-only - no effect on the
    // instrument. The timer exists only while the view is attached, so a
    // hidden scope burns no CPU.
    private double[] _cometV;
    /// <summary>
    /// These hold the same array instances the last accepted RenderFrame received. The overlay Show
    /// and Clear methods reuse them for their readout refreshes.
    /// </summary>
    private double[] _cometI;
    /// <summary>
    /// Advanced modulo the current trace length, so a shorter new trace wraps it back into range.
    /// For example, index 40 with a new 30-sample trace steps to 41 % 30 = 11.
    /// </summary>
    private int _cometIndex;
    /// <summary>
    /// Null while detached; StartComet treats null as "not running".
    /// </summary>
    private DispatcherTimer _cometTimer;

    // Subscription to the recalled-compare store, so a recalled compare
    // image reaches the plot.
    private Action _onRecalledCompare;

    // The plot's own background colour, restored once the recalled compare
    // image is removed (while it shows, the plot is made transparent).
    private Color _scopeBgColor;

    // The host container's last known size, from which the square plot is
    // sized (see ResizeSquarePlot below).
    private Size _container;

    // True once the parent-resize and chrome-layout handlers are hooked, so a
    // repeated attach does not hook them again.
    private bool _squareHooked;

    // The limit-check percentage used by the match readout, pushed in by
    // SetMatchLimit.
    private double _matchLimitPercent = 1.5;

    /// <summary>
    /// True when SetStoredMatchReadout has put a stored match value in the
    /// readout directly and UpdateMatchReadout must not recompute over it
    /// (WELVALIX's IsStoredMatchDisplayActive). Cleared by
    /// SetStoredMatchReadout(null).
    /// </summary>
    private bool _storedMatchActive;

    /// <summary>
    /// Shown in grey (#888888) when no reference is held, or before any valid reading exists.
    /// </summary>
    private const string MatchPlaceholder = "---.---% MATCH";

    /// <summary>
    /// True once a live test has produced a match value. While set, a later
    /// tick where WelvalixMatchReadoutCalc.Compute is invalid HOLDS the last valid
    /// readout instead of reverting to the hyphen placeholder. Cleared when
    /// there is no reference to compare against.
    /// </summary>
    private bool _haveStickyMatch;

    // The live match readout shows the rolling average of the match value
    // (WELVALIX's MatchAverageWindowSize = 8, MatchAverageResetPercent = 0.5),
    // via the shared WelvalixRollingAverage.
    private const int MatchAvgWindow = 8;
    private const double MatchAvgResetPercent = 0.5;

    /// <summary>
    /// Fed only by valid live readings. It is reset only when neither a golden nor a frozen
    /// reference is held, so switching from the frozen to the golden reference keeps averaging
    /// across the change.
    /// </summary>
    private readonly WelvalixRollingAverage _matchAvg =
        new(MatchAvgWindow, MatchAvgResetPercent);

    /// <summary>Raised by the history arrows: -1 for the previous stored test, +1 for the next.</summary>
    public event Action<int> HistoryStepRequested;

    // Trace colours come from the application's theme brushes, with fixed
    // fallbacks when a brush is missing.
    private static Color VITraceColour => LookupColour("colourWELVALIXTraceLive", Color.Parse("#FF4444"));

    /// <summary>
    /// Also used for the frozen reference trace.
    /// </summary>
    internal static Color GoldenTraceColour => LookupColour("colourWELVALIXTraceGolden", Color.Parse("#FFD700"));

    /// <summary>
    /// Used for the DUT overlay and the frozen test trace. The history overlay uses it at alpha
    /// 128.
    /// </summary>
    internal static Color DutTraceColour => LookupColour("colourWELVALIXTraceCaptured", Color.Parse("#3FA0E0"));

    private static Color LookupColour(string key, Color fallback)
    {
        // Looks up the key only in Application.Current's resources. A missing application, a
        // missing key or a resource that is not a SolidColorBrush all give the fallback. The
        // lookup runs on every property access, so a changed brush shows from the next redraw on.
        var app = Application.Current;
        if (app != null
            && app.Resources.TryGetValue(key, out var resource)
            && resource is SolidColorBrush brush)
            return brush.Color;
        return fallback;
    }

    public WelvalixScopeView()
    {
        // AXAML loader ordering: InitializeComponent must run before code
        // touches named controls (Avalonia declares the x:Name fields).
        InitializeComponent();
        // Sets the -1..1 ranges and the blank plot labels before any config reply arrives.
        ConfigureScope(ViScope);
        // Captured AFTER ConfigureScope, so the recalled-compare swap
        // restores the real scope background.
        _scopeBgColor = ViScope.BackgroundColor;

        // The arrows only raise HistoryStepRequested; this view keeps no history position of its
        // own.
        HistPrevBtn.Click += (_, _) => HistoryStepRequested?.Invoke(-1);
        HistNextBtn.Click += (_, _) => HistoryStepRequested?.Invoke(1);

        // Scan-Bench device-detection blink (ported WELVALIX.DIAG-SAWTOOTH-FLASH): the
        // scope goes fully black for a moment when a DUT is physically detected.
        // Black overlay, hidden until blinked.
        _blinkOverlay = new Border { Background = Brushes.Black, IsVisible = false, IsHitTestVisible = false, ZIndex = 100 };
        // Row 1, column 1 is the plot cell, so the overlay covers the plot and the recalled image
        // but not the labels. ZIndex 100 keeps it above both.
        Grid.SetRow(_blinkOverlay, 1);
        Grid.SetColumn(_blinkOverlay, 1);
        ChromeGrid.Children.Add(_blinkOverlay);
        AttachedToVisualTree += (_, _) =>
        {
            // StartComet returns early when a timer already runs, so repeated attach events never
            // stack timers.
            StartComet();
            if (_onRecalledCompare == null)
            {
                // Posting defers ApplyRecalledCompare to the UI thread, whichever thread raises
                // Changed.
                _onRecalledCompare = () => Dispatcher.UIThread.Post(ApplyRecalledCompare);
                WelvalixRecalledCompareStore.Instance.Changed += _onRecalledCompare;
            }
            // Applies the store's current path at once, because a change made while detached
            // reached no handler here.
            ApplyRecalledCompare();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            StopComet();
            if (_onRecalledCompare != null)
            {
                // Unsubscribing and nulling lets the next attach subscribe afresh, with exactly
                // one handler.
                WelvalixRecalledCompareStore.Instance.Changed -= _onRecalledCompare;
                _onRecalledCompare = null;
            }
        };

        // Switch off the plot's own title box, zoom buttons and watermarks:
        // the tick labels and the readouts are this view's own (WELVALIX has none).
        ViScope.ShowTitleBox = false;
        ViScope.ShowZoomButtons = false;
        ViScope.WatermarkImage = null;
        ViScope.WatermarkPlusImage = null;

        // Hold the scope square inside its host. The square size is computed
        // from the actual container bounds rather than taken from a column/row
        // width the measure pass may not have propagated through yet. Re-run
        // on the host's parent (the card content this view is laid out
        // inside) resizing, and on the chrome grid laying out - covers the
        // maximised/resized cases beyond this view's own first attach.
        ViScopeHost.AttachedToVisualTree += (_, _) =>
        {
            // When the host's visual parent is not a Control, no resize handlers are hooked and
            // the host keeps whatever size it already has.
            if (ViScopeHost.GetVisualParent() is not Control cardContent)
                return;
            if (!_squareHooked)
            {
                _squareHooked = true;
                cardContent.SizeChanged += (_, e) =>
                {
                    // Stores the parent's new size, so the LayoutUpdated calls below size against it
                    // too.
                    _container = e.NewSize;
                    ResizeSquarePlot();
                };
                ChromeGrid.LayoutUpdated += (_, _) => ResizeSquarePlot();
            }
            // Seeds the size from the parent's current bounds. Before layout these can be zero, in
            // which case ResizeSquarePlot returns without change.
            _container = cardContent.Bounds.Size;
            ResizeSquarePlot();
        };
    }

    /// <summary>
    /// Shows the recalled compare image beneath the plot when the store holds
    /// an existing file (the plot turns transparent so the image shows
    /// through); otherwise hides it and restores the plot's own background.
    /// </summary>
    private void ApplyRecalledCompare()
    {
        // A null or empty path, or a file that no longer exists, takes the hidden branch.
        string path = WelvalixRecalledCompareStore.Instance.Path;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            RecalledCompareImage.IsVisible = false;
            var hidden = RecalledCompareImage.Source as IDisposable;
            RecalledCompareImage.Source = null;
            hidden?.Dispose();
            // Restores the colour captured in the constructor after ConfigureScope.
            ViScope.BackgroundColor = _scopeBgColor;
            ViScope.InvalidateVisual();
            return;
        }

        try
        {
            // Constructing the Bitmap reads the file. A read or decode failure lands in the catch,
            // which hides the image.
            var previous = RecalledCompareImage.Source as IDisposable;
            RecalledCompareImage.Source = new Bitmap(path);
            previous?.Dispose();
            RecalledCompareImage.IsVisible = true;
            ViScope.BackgroundColor = Colors.Transparent;
            ViScope.InvalidateVisual();
        }
        catch
        {
            RecalledCompareImage.IsVisible = false;
            var stale = RecalledCompareImage.Source as IDisposable;
            RecalledCompareImage.Source = null;
            stale?.Dispose();
            ViScope.BackgroundColor = _scopeBgColor;
            ViScope.InvalidateVisual();
        }
    }

    /// <summary>
    /// Sizes the scope square from the container's actual bounds - the card
    /// content's own Bounds, not a column/row width the measure pass may not
    /// have propagated through yet. The chrome's own measured thickness is
    /// subtracted so the square plus its chrome fits exactly inside the
    /// container, instead of asking for all of the container's height and
    /// feeding back into its measure.
    /// </summary>
    private void ResizeSquarePlot()
    {
        // Nothing to fit before the first size is known, or inside a zero-sized parent.
        if (_container.Width <= 0 || _container.Height <= 0)
            return;

        // Once laid out this is the two 18px label columns.
        double chromeW = ChromeGrid.ColumnDefinitions[0].ActualWidth + ChromeGrid.ColumnDefinitions[2].ActualWidth;
        if (chromeW <= 0)
            chromeW = 36; // fallback before the first layout pass (lateral labels: 18 + 18)
        double chromeH = ChromeGrid.RowDefinitions[0].ActualHeight
                       + ChromeGrid.RowDefinitions[2].ActualHeight
                       + ChromeGrid.RowDefinitions[3].ActualHeight
                       + ChromeGrid.RowDefinitions[4].ActualHeight;
        if (chromeH <= 0)
            chromeH = 60; // fallback before the first layout pass (pin line, labels, legend + history strip)

        // A non-positive result from WelvalixScopeSquare.Compute leaves the previous host size in
        // place.
        var (side, height) = WelvalixScopeSquare.Compute(_container.Width, _container.Height, chromeW, chromeH);
        if (side <= 0 || height <= 0)
            return;

        // Avoid re-triggering measure/layout when nothing meaningfully
        // changed (0.5px threshold).
        if (double.IsNaN(ViScopeHost.Width) || Math.Abs(ViScopeHost.Width - side) > 0.5)
            ViScopeHost.Width = side;
        if (double.IsNaN(ViScopeHost.Height) || Math.Abs(ViScopeHost.Height - height) > 0.5)
            ViScopeHost.Height = height;
    }

    /// <summary>
    /// WELVALIX's ViScope look: minimal chrome, centre crosshair, dashed minor
    /// grid, no overlay buttons, no axis titles or units (this view's own
    /// TextBlock labels carry the range values). 2 major divisions per axis
    /// (WELVALIX's MajorDivisions), and an initial -1..1 range on both axes.
    /// </summary>
    public static void ConfigureScope(WelvalixPlot scope)
    {
        scope.ChromeMinimal = true;
        scope.ShowCentreCrosshair = true;
	scope.ShowOverlayButtons = false;
        scope.MinorGridlinesDashed = true;
        scope.XAxis.MajorDivisions = 2;
        scope.YAxis.MajorDivisions = 2;

        // Our own TextBlock axis labels (the rotated strips beside the plot)
        // carry the tick values; the plot's strip must render blank.
        scope.XAxis.Label = "";
        scope.YAxis.Label = "";
        scope.XAxis.BaseUnit = "";
        scope.YAxis.BaseUnit = "";

        // WELVALIX's initial 1V / 1A full-scale range (ChartViRange*), before
        // the board's own CONFIG? reply resizes it (ApplyConfigReply).
        scope.XMin = -1;
        scope.XMax = 1;
        scope.YMin = -1;
        scope.YMax = 1;
    }

    /// <summary>All live trace draws stop while frozen (WELVALIX's IsScopeFrozen).</summary>
    public void SetFrozen(bool frozen) => _frozen = frozen;

    /// <summary>
    /// The pin header across the top of the view: the pin title and its
    /// "N/Total" index (blank when there are no pins).
    /// </summary>
    public void SetPinInfo(string label, int oneBasedIndex, int total)
    {
        // For example, (3, 12) gives "3/12"; a total of 0 blanks the index whatever oneBasedIndex
        // is.
        PinTitleText.Text = label;
        PinIndexText.Text = total > 0 ? $"{oneBasedIndex}/{total}" : "";
    }

    /// <summary>
    /// The activity label across the top-left of the scope, in the given
    /// colour.
    /// </summary>
    public void SetActivity(string text, Color colour)
    {
        ActivityLabel.Text = text;
        // A new brush is built on every call from the given colour.
        ActivityLabel.Foreground = new SolidColorBrush(colour);
    }

    /// <summary>
    /// The history strip's readout: visible and clickable when text is
    /// given, invisible (Opacity=0, IsHitTestVisible=false) when null - the
    /// active selection has no history at all.
    /// </summary>
    public void SetHistoryReadout(string text)
    {
        // Only null hides the strip. An empty string keeps it visible and clickable with a blank
        // label.
        bool on = text != null;
        HistStrip.Opacity = on ? 1 : 0;
        HistStrip.IsHitTestVisible = on;
        HistLabel.Text = text ?? "";
    }

    /// <summary>
    /// The limit-check threshold (%) the match readout is judged against.
    /// Non-positive is ignored (not a usable percentage) rather than
    /// disabling the readout - the 1.5 default stays.
    /// </summary>
    public void SetMatchLimit(double percent)
    {
        // For example, 0 or -2 is ignored, while 2.5 replaces the current limit for the next
        // readout computed or formatted.
        if (percent > 0)
            _matchLimitPercent = percent;
    }

    /// <summary>
    /// True once SetStoredMatchReadout has put a stored match value in the
    /// readout directly; UpdateMatchReadout must not recompute over it
    /// (WELVALIX's IsStoredMatchDisplayActive). Test seam for the completed
    /// record display rule.
    /// </summary>
    internal bool StoredMatchActiveForTests => _storedMatchActive;

    /// <summary>Test seam: the rendered raw match readout text.</summary>
    internal string MatchReadoutTextForTests => MatchText.Text ?? "";

    /// <summary>
    /// Shows a stored match value (a completed pin's own record), formatted
    /// and coloured by the same WelvalixMatchReadoutCalc.Format rule the live
    /// readout uses. Passing null (no completed match info for the current
    /// selection) clears the override so the live readout takes over again.
    /// </summary>
    public void SetStoredMatchReadout(double? matchValue)
    {
        // Null only lowers the flag. The stored text stays until the next UpdateMatchReadout,
        // which runs on the next live frame or overlay change.
        if (matchValue == null)
        {
            _storedMatchActive = false;
            return;
        }

        _storedMatchActive = true;
        // The stored value goes straight to Format, bypassing _matchAvg, so it neither feeds nor
        // reads the live average.
        var (pass, text) = WelvalixMatchReadoutCalc.Format(matchValue.Value, _matchLimitPercent);
        MatchText.Text = text;
        MatchText.Foreground = new SolidColorBrush(Color.Parse(pass ? "#00CC00" : "#FF4444"));
    }

    /// <summary>
    /// Recomputes the match readout for the given live trace: against the
    /// golden overlay if loaded, else the frozen reference, else the
    /// placeholder.
    /// </summary>
    private void UpdateMatchReadout(double[] volts, double[] currents)
    {
        // A stored match value drawn by SetStoredMatchReadout wins outright -
        // nothing to recompute. This is a temporary display-only mode, so it
        // must NOT reset _matchAvg/_haveStickyMatch.
        if (_storedMatchActive)
            return;

        // Golden wins over the frozen reference (WELVALIX's
        // WelvalixSampleCanvasControl.DetermineMatchResult order).
        double[] refV, refI;
        // Both golden arrays must be set; a half-set golden falls through to the frozen reference.
        if (_goldenV != null && _goldenI != null)
        {
            refV = _goldenV;
            refI = _goldenI;
        }
        else
        {
            refV = _frozenRefV;
            refI = _frozenRefI;
        }

        // Covers no reference held at all, including a half-set frozen pair.
        if (refV == null || refI == null)
        {
            MatchText.Text = MatchPlaceholder;
            MatchText.Foreground = new SolidColorBrush(Color.Parse("#888888"));
            // No golden/frozen reference at all: start the average afresh.
            _matchAvg.Reset();
            _haveStickyMatch = false;
            return;
        }

        // Compute is handed the current axis maxima, which come from whichever of ApplyConfigReply
        // or ShowGoldenOverlay ran last.
        var r = WelvalixMatchReadoutCalc.Compute(refV, refI, volts, currents,
            ViScope.XMax, ViScope.YMax, _matchLimitPercent);
        if (!r.Valid)
        {
            // Invalid after a previously good reading => hold the last
            // valid display. Only the initial-blank state (no valid reading
            // ever) shows the placeholder. Display-only: no average update.
            if (!_haveStickyMatch)
            {
                // Before any valid reading, an invalid one shows the grey placeholder. After one,
                // the earlier text and colour are left untouched.
                MatchText.Text = MatchPlaceholder;
                MatchText.Foreground = new SolidColorBrush(Color.Parse("#888888"));
            }
            return;
        }
        // The readout label/colour rule is WelvalixMatchReadoutCalc.Format, shared
        // with the stored readout. The live readout shows the rolling
        // average of the match value (WELVALIX's AverageManager.Add).
        var (pass, text) = WelvalixMatchReadoutCalc.Format(_matchAvg.Add(r.MatchValue), _matchLimitPercent);
        MatchText.Text = text;
        MatchText.Foreground = new SolidColorBrush(Color.Parse(pass ? "#00CC00" : "#FF4444"));
        // From here on, invalid readings hold this text until no reference remains.
        _haveStickyMatch = true;
    }

    /// <summary>
    /// WELVALIX's SetViScopeConditions / ConfigurePlotLabels / ChangeViScopeBaseUnit:
    /// the board's own reported test voltage (vrmV) and resistance drive the
    /// axis extents and labels, so the plot rescales whenever the V/R config
    /// changes.
    /// </summary>
    public void ApplyConfigReply(int vMv, int rOhms, int fHz,
        bool gotV, bool gotR, bool gotF)
    {
        // Rescales only once both the V and R figures are held and R is
        // positive; the frequency is optional (0 when not reported).
        {
            // When any condition fails, the ranges, labels and caption all keep their previous
            // values.
            if (gotV && gotR && rOhms > 0)
            {
                // vrmV is in millivolts; the full-scale voltage is that in volts.
                double vPeak = vMv / 1000.0;
                // For example, vMv 5000 and rOhms 1000 give vPeak 5.0 V and iViRange 0.005 A, so X
                // spans -5..5 and Y spans -0.005..0.005.
                double iViRange = vPeak / rOhms;

                ViScope.XMin = -vPeak;
                ViScope.XMax = vPeak;
                ViScope.YMin = -iViRange;
                ViScope.YMax = iViRange;

                // Both ends of each axis show the same magnitude, with an explicit sign.
                YMaxLabel.Text = "+" + WelvalixScopeLabels.FormatCurrent(iViRange);
                YMinLabel.Text = "-" + WelvalixScopeLabels.FormatCurrent(iViRange);
                XMinLabel.Text = "-" + WelvalixScopeLabels.FormatVoltage(vPeak);
                XMaxLabel.Text = "+" + WelvalixScopeLabels.FormatVoltage(vPeak);
                // When no frequency was reported, the caption receives 0 rather than fHz.
                double sweepHz = gotF ? fHz : 0;
                ConditionsText.Text = WelvalixScopeLabels.Conditions(vPeak, rOhms, sweepHz);
            }
        }
    }

    // DIAG-SCOPE-RENDER-PROBE: counts RenderFrame calls and logs the first few +
    // every 100th to prove whether the cap sequence reaches the scope render.
    private int _diagRenderCount;

    /// <summary>
    /// WELVALIX's RedrawViTrace: draw the live trace CLOSED (the final sample
    /// connects back to the first) in the live trace colour at 1.5px, over
    /// all overlays, then refresh the match readout.
    /// </summary>
    public void RenderFrame(double[] volts, double[] currents)
    {
        // The counter includes skipped calls. Console logging happens for the first five calls and
        // every hundredth after that.
        _diagRenderCount++;
        bool diagLog = _diagRenderCount <= 5 || (_diagRenderCount % 100) == 0;
        // While frozen nothing changes: the plot, the comet's source arrays and the readout all
        // keep the last accepted frame.
        if (_frozen)
        {
            if (diagLog) System.Console.WriteLine($"[WELVALIX-DIAG] scope.RenderFrame #{_diagRenderCount} skipped: frozen=true");
            return;
        }
        // An empty or mismatched frame is dropped before the comet arrays are replaced, so the
        // comet keeps walking the previous trace.
        if (volts.Length == 0 || volts.Length != currents.Length)
        {
            if (diagLog) System.Console.WriteLine($"[WELVALIX-DIAG] scope.RenderFrame #{_diagRenderCount} skipped: v={volts.Length} c={currents.Length}");
            return;
        }

        // The comet, and the readout refreshes that overlay changes trigger, reuse these arrays as
        // they are.
        _cometV = volts;
        _cometI = currents;

        // Closed trace: append the starting sample once more so the trace
        // joins back to where it began.
        var closedV = new double[volts.Length + 1];
        var closedI = new double[currents.Length + 1];
        Array.Copy(volts, closedV, volts.Length);
        Array.Copy(currents, closedI, currents.Length);
        closedV[volts.Length] = volts[0];
        closedI[currents.Length] = currents[0];

        ViScope.Clear();

        // Clear wipes every trace, so all overlays plus the live trace
        // re-apply here per frame: history first, then golden, DUT and the
        // frozen traces, with the live trace on top.
        DrawHistoryTrace();
        DrawGoldenTrace();
        DrawDutTrace();
        DrawFrozenTrace();

        // Drawn at 1.5px, against 1px for every overlay.
        ViScope.AddTrace(closedV, closedI, VITraceColour, 1.5f);

        ViScope.InvalidateVisual();
        // The readout gets the raw, unclosed samples, not the copies with the repeated first
        // point.
        UpdateMatchReadout(volts, currents);

        // DIAG-SCOPE-RENDER-PROBE: confirm the trace actually landed in the plot.
        if (diagLog)
            System.Console.WriteLine($"[WELVALIX-DIAG] scope drew #{_diagRenderCount} {closedV.Length} pts "
                + $"xRange=[{ViScope.XMin:F3}..{ViScope.XMax:F3}] yRange=[{ViScope.YMin:F6}..{ViScope.YMax:F6}] "
                + $"bounds={ViScope.Bounds.Width:F0}x{ViScope.Bounds.Height:F0}");
    }

    /// <summary>
    /// Show a loaded golden reference trace (WELVALIX.DIAG-LOADED-GOLDEN-OVERLAY-DRAW)
    /// in the golden trace colour. When resistanceOhms is positive the X/Y
    /// ranges, their unit labels and the conditions caption are set from the
    /// golden's own testVoltageV / resistanceOhms / frequencyHz. A later
    /// ApplyConfigReply rescales them again.
    /// </summary>
    public void ShowGoldenOverlay(double[] volts, double[] currents,
        double testVoltageV, double resistanceOhms, double frequencyHz)
    {
        // Stored even when resistanceOhms is not positive. In that case the trace draws and
        // becomes the match reference, but the ranges stay as they are.
        _goldenV = volts;
        _goldenI = currents;

        if (resistanceOhms > 0)
        {
            // For example, 2.0 V over 100 ohms gives Y limits of ±0.02 A, with X at ±2.0 V.
            double iViRange = testVoltageV / resistanceOhms;
            ViScope.XMin = -testVoltageV;
            ViScope.XMax = testVoltageV;
            ViScope.YMin = -iViRange;
            ViScope.YMax = iViRange;

            YMaxLabel.Text = "+" + WelvalixScopeLabels.FormatCurrent(iViRange);
            YMinLabel.Text = "-" + WelvalixScopeLabels.FormatCurrent(iViRange);
            XMinLabel.Text = "-" + WelvalixScopeLabels.FormatVoltage(testVoltageV);
            XMaxLabel.Text = "+" + WelvalixScopeLabels.FormatVoltage(testVoltageV);
            ConditionsText.Text = WelvalixScopeLabels.Conditions(testVoltageV, resistanceOhms, frequencyHz);
        }

        // History, golden and DUT traces are re-added here. The live trace comes back with the
        // next RenderFrame.
        ViScope.Clear();
        DrawHistoryTrace();
        DrawGoldenTrace();
        DrawDutTrace();
        ViScope.InvalidateVisual();
        // Re-run the readout for whatever live trace is already showing
        // (_goldenV/_goldenI now take priority over the frozen reference) -
        // without this the Match readout would keep whatever it last held
        // until the next live RenderFrame ticked.
        UpdateMatchReadout(_cometV, _cometI);
    }

    /// <summary>
    /// Drop the golden overlay and redraw the remaining history and DUT
    /// overlays.
    /// </summary>
    public void ClearGoldenOverlay()
    {
        // With the golden gone, UpdateMatchReadout picks the frozen reference, or shows the
        // placeholder and resets the average when none is held.
        _goldenV = null;
        _goldenI = null;

        ViScope.Clear();
        DrawHistoryTrace();
        DrawDutTrace();
        ViScope.InvalidateVisual();
        // Same re-run ShowGoldenOverlay does: fall back from the golden
        // reference to the still-held frozen reference for the live
        // trace's own Match readout, if any.
        UpdateMatchReadout(_cometV, _cometI);
    }

    /// <summary>Overlay the selected DUT's own stored trace in the captured
    /// trace colour. Drawn after the golden. The ranges and caption are left
    /// as they are.</summary>
    public void ShowDutOverlay(double[] volts, double[] currents,
        double testVoltageV, double resistanceOhms, double frequencyHz)
    {
        // The voltage, resistance and frequency arguments are not read here.
        _dutV = volts;
        _dutI = currents;
        // Rebuilds history, golden and DUT traces only; the match readout keeps its current text.
        ViScope.Clear();
        DrawHistoryTrace();
        DrawGoldenTrace();
        DrawDutTrace();
        ViScope.InvalidateVisual();
    }

    /// <summary>Drop the DUT overlay (no trace for the selected pin).</summary>
    public void ClearDutOverlay()
    {
        _dutV = null;
        _dutI = null;
        // Only the history and golden traces remain after this rebuild.
        ViScope.Clear();
        DrawHistoryTrace();
        DrawGoldenTrace();
        ViScope.InvalidateVisual();
    }

    /// <summary>History-display overlay: replay one stored result's X-Y
    /// trace at the current conditions. Separate from the DUT and golden
    /// overlays so stepping history cannot lose selection context.</summary>
    public void ShowHistoryOverlay(double[] volts, double[] currents)
    {
        _histV = volts;
        _histI = currents;

        // The history trace goes first, so the golden and DUT traces draw over it.
        ViScope.Clear();
        DrawHistoryTrace();
        DrawGoldenTrace();
        DrawDutTrace();
        ViScope.InvalidateVisual();
    }

    /// <summary>Drop the history-display overlay without discarding current
    /// and golden overlays.</summary>
    public void ClearHistoryOverlay()
    {
        _histV = null;
        _histI = null;

        // Rebuilds the golden and DUT traces only; the match readout is not re-run.
        ViScope.Clear();
        DrawGoldenTrace();
        DrawDutTrace();
        ViScope.InvalidateVisual();
    }

    private void DrawGoldenTrace()
    {
        // Null or mismatched arrays draw nothing, but they still act as the match reference in
        // UpdateMatchReadout.
        if (_goldenV == null || _goldenI == null)
            return;
        if (_goldenV.Length == 0 || _goldenV.Length != _goldenI.Length)
            return;

        // Same closed-loop closure as the live trace.
        var closedGoldenV = new double[_goldenV.Length + 1];
        var closedGoldenI = new double[_goldenI.Length + 1];
        Array.Copy(_goldenV, closedGoldenV, _goldenV.Length);
        Array.Copy(_goldenI, closedGoldenI, _goldenI.Length);
        closedGoldenV[_goldenV.Length] = _goldenV[0];
        closedGoldenI[_goldenI.Length] = _goldenI[0];

        // Drawn at 1px, beneath the 1.5px live trace.
        ViScope.AddTrace(closedGoldenV, closedGoldenI, GoldenTraceColour, 1f);
    }

    private void DrawDutTrace()
    {
        if (_dutV == null || _dutI == null) return;
        // Same guard as the other overlays: a zero-length or mismatched pair is skipped silently.
        if (_dutV.Length == 0 || _dutV.Length != _dutI.Length) return;

        var closedV = new double[_dutV.Length + 1];
        var closedI = new double[_dutI.Length + 1];
        Array.Copy(_dutV, closedV, _dutV.Length);
        Array.Copy(_dutI, closedI, _dutI.Length);
        closedV[_dutV.Length] = _dutV[0];
        closedI[_dutI.Length] = _dutI[0];

        // Drawn after the golden trace, so it lies over it where the two cross.
        ViScope.AddTrace(closedV, closedI, DutTraceColour, 1f);
    }

    // ---- V|STRESS frozen reference/test overlay (ported WELVALIX.DIAG-FROZEN-TRACE) --------

    /// <summary>
    /// Store the V|STRESS page's frozen reference trace and redraw: the
    /// reference draws in the golden colour, a frozen test draws over it in
    /// the captured colour. The frozen reference is also the match readout's
    /// reference when no golden is loaded.
    /// </summary>
    public void ShowFrozenReference(double[] volts, double[] currents)
    {
        _frozenRefV = volts;
        _frozenRefI = currents;
        // RedrawOverlays also refreshes the readout, so a new frozen reference can take over as
        // the match reference at once.
        RedrawOverlays();
    }

    /// <inheritdoc cref="ShowFrozenReference"/>
    public void ShowFrozenTest(double[] volts, double[] currents)
    {
        _frozenTestV = volts;
        _frozenTestI = currents;
        // The frozen test never takes part in the match readout; it is only drawn.
        RedrawOverlays();
    }

    /// <summary>Drop both frozen overlays.</summary>
    public void ClearFrozen()
    {
        // Clearing all four arrays makes both DrawClosed calls return early. With no golden held,
        // the next readout shows the placeholder and resets the average.
        _frozenRefV = _frozenRefI = _frozenTestV = _frozenTestI = null;
        RedrawOverlays();
    }

    /// <summary>
    /// Briefly flash the scope black, then restore (WELVALIX.DIAG-SAWTOOTH-FLASH): the
    /// Scan Bench fires this when a DUT is physically detected. Dark for 70ms,
    /// then gone; the traces keep running underneath.
    /// </summary>
    public void Blink()
    {
        if (_blinkOverlay == null)
            return;
        _blinkOverlay.IsVisible = true;
        // Stopping the pending timer means repeated blinks within 70ms keep the overlay black
        // until 70ms after the latest one.
        _blinkTimer?.Stop();
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(70) };
        _blinkTimer.Tick += (_, _) =>
        {
            // The timer stops itself on its first tick, making each blink a single pulse.
            _blinkTimer?.Stop();
            if (_blinkOverlay != null)
                _blinkOverlay.IsVisible = false;
        };
        _blinkTimer.Start();
    }

    // ---- Comet (ViScopeControl's BeginDotTrace/StopDotTrace, ported) ----
    //
    // One step along the last live trace every 66ms. Read-only with respect
    // to the instrument by construction: it touches nothing but the scope's
    // own moving-dot state.

    private void StartComet()
    {
        if (_cometTimer != null)
            return;
        // Fixes the dot at a 2px radius before the first tick draws it.
        ViScope.CometRadius = 2;
        _cometTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(66) };
        _cometTimer.Tick += (_, _) => CometTick();
        _cometTimer.Start();
    }

    private void StopComet()
    {
        _cometTimer?.Stop();
        _cometTimer = null;
        // Clearing the point means a detached view never shows a stale dot once it is attached
        // again.
        ViScope.CometPoint = null;
    }

    private void CometTick()
    {
        // Toggled off: nothing moves and nothing lingers - the last dot is
        // erased the instant the setting goes off.
        if (!WelvalixCometPrefStore.Instance.Enabled || _frozen
            || _cometV == null || _cometI == null
            || _cometV.Length < 3 || _cometV.Length != _cometI.Length)
        {
            // Invalidates only when a dot was showing, so idle ticks cause no redraw.
            if (ViScope.CometPoint != null)
            {
                ViScope.CometPoint = null;
                ViScope.InvalidateVisual();
            }
            return;
        }
        // For example, with 200 samples, index 199 steps to 0. At one step per 66ms, a lap of the
        // trace takes about 13.2 s.
        _cometIndex = (_cometIndex + 1) % _cometV.Length;
        // The live trace's own colour.
        ViScope.CometColor = VITraceColour;
        // Uses the unclosed samples, so the duplicated closing point is never visited twice.
        ViScope.CometPoint = (_cometV[_cometIndex], _cometI[_cometIndex]);
        ViScope.InvalidateVisual();
    }

    /// <summary>Rebuilds the trace stack from whatever is currently stored,
    /// including both frozen overlays, then refreshes the match readout.</summary>
    private void RedrawOverlays()
    {
        // Besides RenderFrame, only this rebuild also re-adds the frozen traces.
        ViScope.Clear();
        DrawHistoryTrace();
        DrawGoldenTrace();
        DrawDutTrace();
        DrawFrozenTrace();
        ViScope.InvalidateVisual();
        // Uses the last live frame's arrays, which may be null before any frame has been accepted.
        UpdateMatchReadout(_cometV, _cometI);
    }

    private void DrawFrozenTrace()
    {
        // Frozen REFERENCE first, TEST on top; each drawn CLOSED, same as
        // the live trace.
        DrawClosed(_frozenRefV, _frozenRefI, GoldenTraceColour);
        // The test goes after the reference so it lies on top of it.
        DrawClosed(_frozenTestV, _frozenTestI, DutTraceColour);
    }

    private void DrawClosed(double[] srcV, double[] srcI, Color colour)
    {
        if (srcV == null || srcI == null)
            return;
        // A zero-length or mismatched pair is skipped, so a half-cleared overlay simply draws
        // nothing.
        if (srcV.Length == 0 || srcV.Length != srcI.Length)
            return;

        var closedV = new double[srcV.Length + 1];
        var closedI = new double[srcI.Length + 1];
        Array.Copy(srcV, closedV, srcV.Length);
        Array.Copy(srcI, closedI, srcI.Length);
        closedV[srcV.Length] = srcV[0];
        closedI[srcI.Length] = srcI[0];

        // Always 1px, like the other overlays.
        ViScope.AddTrace(closedV, closedI, colour, 1f);
    }

    private void DrawHistoryTrace()
    {
        if (_histV == null || _histI == null)
            return;
        if (_histV.Length == 0 || _histV.Length != _histI.Length)
            return;

        var closedV = new double[_histV.Length + 1];
        var closedI = new double[_histI.Length + 1];
        Array.Copy(_histV, closedV, _histV.Length);
        Array.Copy(_histI, closedI, _histI.Length);
        closedV[_histV.Length] = _histV[0];
        closedI[_histI.Length] = _histI[0];

        var dut = DutTraceColour;
        // An alpha of 128 out of 255 gives roughly half opacity in the DUT colour, keeping history
        // visually distinct from the current DUT trace.
        ViScope.AddTrace(closedV, closedI, Color.FromArgb(128, dut.R, dut.G, dut.B), 1f);
    }
}
