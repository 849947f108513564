/*
 * Shows a board bitmap inside a zoom layer whose render transform is rotate, then scale, then
 * translate, with pin and component markers rebuilt on a canvas inside that layer so they move
 * with the image. The view state shared by every handler is the user scale, the translate offsets
 * and the quarter-turn rotation. Each zoom, pan, reset or animation step writes those fields and
 * then calls ApplyUserTransform, which pushes them into the transforms and raises ViewportChanged.
 * Host-to-image conversions run the same chain backwards: undo translate and scale, un-rotate
 * about the rotation centre, then invert the fit. Pointer presses go first to the create-component
 * wizard, then to marker shapes, then to the component hit test, and otherwise start a pan or a
 * rubber-band zoom. Label size, label rotation, transparency and board rotation are read from the
 * settings file before the toolbar is built and written back whenever one of those buttons changes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WELVALIX.App.Controls;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// PCB image view + pin-overlay markers, with a pan / zoom / rotate toolbar and the click-around
/// create-component wizard. Markers live on a canvas inside the zoom layer, so they follow the image
/// through the fit + zoom/rotation transform.
/// </summary>
public partial class WelvalixPcbView : UserControl
{
    /// <summary>
    /// The user zoom is a multiplier on top of the image-to-host fit, not an absolute pixel scale;
    /// for 0° and 180° a reset returns it to 1.0, while for 90° and 270° the reset value can be
    /// smaller (see ComputeFitAfterRotationScale).
    /// </summary>
    public double CurrentScale => _userScale;
    /// <summary>Current discrete rotation (0/90/180/270).</summary>
    public int CurrentRotationDegrees => _rotationDegrees;

    // Label rotation (90 = clockwise, -90 = counter-clockwise). Resolved against the board rotation by
    // WelvalixPcbCoordSystem.UprightLabelAngle.
    public enum LabelRotationMode
    {
        /// <summary>
        /// The integer values are the label angle in degrees: AddPinLabel casts the mode to int for
        /// UprightLabelAngle, and SaveViewToComponent stores the same int.
        /// </summary>
        Clockwise = 90,
        CounterClockwise = -90
    }
    // Label font size (points), cycled by one toolbar button. Medium (9) is the default.
    public enum LabelSize
    {
        /// <summary>
        /// The integer values are the font sizes in points, read straight back by LabelFontSize.
        /// The settings file stores the member names from ToString, so renaming a member makes
        /// older saved values fail to parse and the default Medium stays in force.
        /// </summary>
        ExtraSmall = 5,
        Small = 7,
        Medium = 9,
        Large = 12,
    }
    /// <summary>
    /// Casting the enum gives the point size directly, e.g. Large gives 12.
    /// </summary>
    private double LabelFontSize => (int)_labelSize;

    // Marker geometry in image-pixel (plan) units; converted to host DIP at draw time via pxToHost.
    private const double DotDiameter_ImagePx          = 14;   // pin dot bounding box
    /// <summary>
    /// Every _ImagePx constant is multiplied by pxToHost in RedrawMarkers, so markers keep a fixed
    /// size relative to the board photo; because the marker canvas sits inside the zoom layer, they
    /// also grow and shrink with the user zoom.
    /// </summary>
    private const double DotStrokeThickness_ImagePx   = 2;    // normal pin border
    private const double SelectedDotStrokeThickness_ImagePx = 4; // selected pin border
    private const double LabelOffsetX_ImagePx         = 10;   // label gap past dot edge
    private const double LeftLabelWidth_ImagePx       = 40;   // left-edge label width
    /// <summary>
    /// This value is not in image pixels: it is the base stroke handed to
    /// WelvalixCrosshairStroke.ForScale together with the current user scale, both when the crosshair is
    /// drawn and on every transform change.
    /// </summary>
    private const double CrosshairThickness           = 1.0;  // base crosshair stroke, scaled by WelvalixCrosshairStroke.ForScale

    /// <summary>
    /// Null until SetPlan runs; RedrawMarkers, HitTestComponent and CentreOnComponent all return
    /// early while it is null.
    /// </summary>
    private WelvalixPlanFile? _plan;
    /// <summary>
    /// Chooses which image's markers WelvalixPinMarkerBuilder.ForImage returns; SetPlan turns a null
    /// argument into an empty string.
    /// </summary>
    private string _imageRef = "";
    /// <summary>
    /// Key of the highlighted component; changing it through SelectedComponentKey redraws the
    /// backdrop box.
    /// </summary>
    private string? _selectedComponentKey;
    /// <summary>
    /// Full path of the bitmap now on screen, compared by WelvalixPcbImageLoadDecision.ShouldReload so
    /// that setting the same image again keeps the current view. Every failure path in SetImage
    /// clears it so that a later call loads the file again.
    /// </summary>
    private string? _loadedImageFull;
    /// <summary>
    /// References to the two crosshair lines let UpdateCrosshairStroke change their thickness on
    /// each transform change without a full redraw; RedrawMarkers nulls them before rebuilding.
    /// </summary>
    private Line? _crosshairV;
    private Line? _crosshairH;

    // User-driven transform controls. Compose with the fit transform: hostDip = userScale * (fitMap(imagePx)) + userTranslate.
    private double _userScale = 1.0;
    /// <summary>
    /// _userTx and _userTy are host-DIP offsets written straight into _translateXf.
    /// _rotationDegrees only takes 0, 90, 180 or 270: Rotate90 steps it modulo 360, loaded settings
    /// are filtered to those values, and history entries are captured from it.
    /// </summary>
    private double _userTx;
    private double _userTy;
    private int _rotationDegrees;

    /// <summary>
    /// A pan works from absolute values: the press stores the pointer position and the translate at
    /// that moment, and each move sets translate = start translate + (pointer − press point), so
    /// move events that are skipped cannot make the pan drift.
    /// </summary>
    private bool _isDragging;
    private Point _dragStart;
    private double _dragStartTx;
    private double _dragStartTy;
    /// <summary>
    /// Set by the Zoom button and cleared by the + and − buttons; while it is true a press-drag
    /// draws ZoomRect and component selection by click is skipped.
    /// </summary>
    private bool _zoomMode; // toggle — when true, click-drag draws a rubber-band zoom rect
    // Label rotation — CounterClockwise (-90) by default; persisted in the settings file.
    private LabelRotationMode _labelRotationMode = LabelRotationMode.CounterClockwise;
    // Label font size — discrete enum cycled by the toolbar button; persisted in the settings file.
    private LabelSize _labelSize = LabelSize.Medium;
    /// <summary>
    /// Stored as a percentage; only 0, 50 and 75 are accepted from the settings file, matching the
    /// three toolbar buttons.
    /// </summary>
    private int _pinTransparency;

    // The zoom layer's RenderTransform — a TransformGroup of rotate, scale, translate. Identity at load.
    private readonly RotateTransform _rotateXf = new RotateTransform { Angle = 0 };
    /// <summary>
    /// The three transforms are created once and joined into the zoom layer's TransformGroup in the
    /// constructor; later code only changes their properties, so any change shows up without a new
    /// transform being assigned.
    /// </summary>
    private readonly ScaleTransform _scaleXf = new ScaleTransform { ScaleX = 1.0, ScaleY = 1.0 };
    private readonly TranslateTransform _translateXf = new TranslateTransform { X = 0, Y = 0 };

    // Move-pin mode: when active, dragging a pin marker moves its PixelX/PixelY in the model.
    private bool _movePinMode;
    /// <summary>
    /// Set when a marker is pressed in move-pin mode. While it is non-null, pointer moves rewrite
    /// that pin's PixelX and PixelY in the plan, and the release raises PinMoved and clears it.
    /// </summary>
    private string? _dragPinUid;
    private PointerPoint? _dragStartPoint;

    // View-history zoom back
    private readonly WelvalixPcbViewHistory _history = new();

    /// <summary>
    /// Holds the active request, the image-pixel clicks collected so far and the next anchor pin;
    /// Cancel clears it, and the press and Finish handlers read Request and Collected before
    /// calling Cancel.
    /// </summary>
    private readonly WelvalixCreateWizardState _wizardState = new();

    /// <summary>
    /// Turning the mode off restores the default cursor but does not clear _dragPinUid, so a drag
    /// already in progress still ends at its release.
    /// </summary>
    public bool IsMovePinMode
    {
        get => _movePinMode;
        set
        {
            if (_movePinMode == value) return;
            _movePinMode = value;
            Cursor = value ? new Cursor(StandardCursorType.SizeAll) : Cursor.Default;
        }
    }

    // ---- Events ----
    public event Action<string>? PinClicked;
    /// <summary>
    /// Carries the clicked component key, or null when a click on empty board clears the selection.
    /// </summary>
    public event Action<string?>? ComponentClicked;
    public event Action? SaveViewToComponentRequested;
    public event Action? CentreComponentRequested;
    /// <summary>Fires when the operator clicks Clear Golden.</summary>
    public event Action? ClearGoldenRequested;
    /// <summary>Fires when the operator clicks Mark as No Test.</summary>
    public event Action? MarkNoTestRequested;
    /// <summary>Fires when the operator clicks Blink Domain Pins.</summary>
    public event Action? BlinkDomainRequested;
    /// <summary>Fires when the operator clicks Skip Shorts.</summary>
    public event Action? SkipShortsRequested;
    /// <summary>Fires when the operator clicks the Next:Untested toggle.</summary>
    public event Action? NextUntestedToggled;
    /// <summary>
    /// Raised once, on release, with the final image-pixel position of the pin; the plan's pin has
    /// already been updated on every move during the drag.
    /// </summary>
    public event Action<string, double, double>? PinMoved;
    /// <summary>
    /// Raised after the wizard state starts and the overlay is shown.
    /// </summary>
    public event Action<WelvalixCreateComponentRequest>? WizardStarted;
    /// <summary>
    /// The int is the anchor pin index that this click filled, read before the click is recorded;
    /// the doubles are image pixels.
    /// </summary>
    public event Action<int, double, double>? WizardAnchorPlaced;
    /// <summary>
    /// Receives a copy of the collected points, because the wizard state is cancelled (which
    /// empties Collected) before this event is raised.
    /// </summary>
    public event Action<WelvalixCreateComponentRequest, IReadOnlyList<(double, double)>>? WizardCompleted;
    /// <summary>
    /// Raised only from the Cancel button path; ExitCreateWizard ends the wizard without it.
    /// </summary>
    public event Action? WizardCancelled;

    /// <summary>
    /// Redraws only when the key actually changes, so setting the same key again costs nothing.
    /// </summary>
    public string? SelectedComponentKey
    {
        get => _selectedComponentKey;
        set { if (_selectedComponentKey != value) { _selectedComponentKey = value; RedrawMarkers(); } }
    }

    // Pure read of the Auto View toggle.
    public bool AutoCentre => _autoCentreActive;

    public WelvalixPcbView()
    {
        // InitializeComponent must run first because every named control used below (ZoomLayer,
        // PcbHost, the wizard buttons) is only assigned by it.
        InitializeComponent();

        // Children of a TransformGroup apply in order, so a zoom-layer point p lands at
        // userScale·R(p) + (tx, ty), with R the rotation about its centre. NavigateToImageView,
        // ZoomBy, ZoomToHostBox and the host-to-image conversions are all written for exactly this
        // order.
        var group = new TransformGroup();
        group.Children.Add(_rotateXf);
        group.Children.Add(_scaleXf);
        group.Children.Add(_translateXf);
        ZoomLayer.RenderTransform = group;
        // With the origin at the top-left, scale and translate act in host coordinates with no
        // hidden offset; the rotation gets its own centre through CenterX and CenterY instead.
        ZoomLayer.RenderTransformOrigin = RelativePoint.TopLeft;

        // On every resize the rotation centre moves to the new host centre and the markers are
        // rebuilt, because the fit offsets and pxToHost depend on the host bounds. The user scale
        // and translate are left as they are.
        PcbHost.SizeChanged += (_, _) =>
        {
            _rotateXf.CenterX = PcbHost.Bounds.Width / 2.0;
            _rotateXf.CenterY = PcbHost.Bounds.Height / 2.0;
            Console.WriteLine(
                $"[PCB-SIZE] PcbHost.Bounds=({PcbHost.Bounds.Width:F0},{PcbHost.Bounds.Height:F0}) " +
                $"ZoomLayer.Bounds=({ZoomLayer.Bounds.Width:F0},{ZoomLayer.Bounds.Height:F0}) " +
                $"Image.Bounds=({PcbBitmapImage.Bounds.Width:F0},{PcbBitmapImage.Bounds.Height:F0})");
            RedrawMarkers();
        };
        PcbHost.PointerPressed += OnPcbPointerPressed;
        PcbHost.PointerMoved += OnPcbPointerMoved;
        PcbHost.PointerReleased += OnPcbPointerReleased;

        // Only forwards the click; the banner stays visible until the host calls
        // SetCommonHalt(false).
        CommonHaltDoneBtn.Click += (_, _) => CommonDoneClicked?.Invoke();
        WizardCancelBtn.Click += (_, _) => CancelWizard();
        // For freeform shapes Finish is what completes the wizard. The request and a copy of the
        // points are taken before Cancel clears them, and the overlay is hidden before
        // WizardCompleted, so a handler that starts another wizard is not hidden again afterwards.
        WizardFinishBtn.Click += (_, _) =>
        {
            _wizardState.Finish();
            if (_wizardState.IsComplete)
            {
                var done = _wizardState.Request!.Value;
                var collected = new List<(double, double)>(_wizardState.Collected);
                HideWizardOverlay();
                _wizardState.Cancel();
                WizardCompleted?.Invoke(done, collected);
            }
        };

        BuildToolStrip();
    }

    /// <summary>
    /// Preferences are loaded before any button exists, so the rotation, label and transparency
    /// buttons are created already showing the saved values.
    /// </summary>
    private void BuildToolStrip()
    {
        LoadStickyToolPrefs();
        ToolStrip.WrapLeftItems = true;

        // The Zoom button only flips the mode; the rubber band itself is handled by the pointer
        // handlers.
        _zoomBtn = new WelvalixPillButton { Label = "Zoom", IsActive = false };
        _zoomBtn.Clicked += (_, _) =>
        {
            _zoomMode = !_zoomMode;
            _zoomBtn!.IsActive = _zoomMode;
        };
        ToolStrip.LeftItems.Add(_zoomBtn);

        // Back starts disabled; PushHistory enables it and ZoomBack disables it again once the
        // history is empty.
        _backBtn = new WelvalixPillButton { Label = "Back", IsEnabled = false };
        _backBtn.Clicked += (_, _) => ZoomBack();
        ToolStrip.LeftItems.Add(_backBtn);

        // Both step buttons leave rubber-band mode first. 1.25 and 0.8 are reciprocal, so one step
        // in followed by one step out returns to the same scale unless the 0.1–50 clamp cut into
        // the first step.
        _zoomInBtn = new WelvalixPillButton { Label = "+" };
        _zoomInBtn.Clicked += (_, _) =>
        {
            _zoomMode = false;
            _zoomBtn!.IsActive = false;
            ZoomBy(1.25);
        };
        ToolStrip.LeftItems.Add(_zoomInBtn);

        _zoomOutBtn = new WelvalixPillButton { Label = "−" };
        _zoomOutBtn.Clicked += (_, _) =>
        {
            _zoomMode = false;
            _zoomBtn!.IsActive = false;
            ZoomBy(0.8);
        };
        ToolStrip.LeftItems.Add(_zoomOutBtn);

        _resetBtn = new WelvalixPillButton { Label = "1:1" };
        _resetBtn.Clicked += (_, _) => ResetView();
        ToolStrip.LeftItems.Add(_resetBtn);

        // After each quarter turn the label is refreshed from the new angle and the rotation is
        // saved; zoom and pan are not saved.
        _rotateBtn = new WelvalixPillButton { Label = $"{_rotationDegrees}°" };
        _rotateBtn.Clicked += (_, _) =>
        {
            Rotate90();
            _rotateBtn!.Label = $"{_rotationDegrees}°";
            SaveStickyToolPrefs();
        };
        ToolStrip.LeftItems.Add(_rotateBtn);

        // Toggles between the two label rotation modes, redraws so the above and below labels take
        // the new angle, and saves the choice.
        _labelRotateBtn = new WelvalixPillButton { Label = _labelRotationMode == LabelRotationMode.CounterClockwise ? "↺Aa" : "↻Aa" };
        _labelRotateBtn.Clicked += (_, _) =>
        {
            _labelRotationMode = _labelRotationMode == LabelRotationMode.CounterClockwise
                ? LabelRotationMode.Clockwise
                : LabelRotationMode.CounterClockwise;
            _labelRotateBtn!.Label = _labelRotationMode == LabelRotationMode.CounterClockwise ? "↺Aa" : "↻Aa";
            RedrawMarkers();
            SaveStickyToolPrefs();
        };
        ToolStrip.LeftItems.Add(_labelRotateBtn);

        _labelSizeBtn = new WelvalixPillButton { Label = LabelSizeToText(_labelSize) };
        _labelSizeBtn.Clicked += (_, _) =>
        {
            // Cycles XS → S → M → L; Large falls to the default arm and wraps back to ExtraSmall.
            _labelSize = _labelSize switch
            {
                LabelSize.ExtraSmall => LabelSize.Small,
                LabelSize.Small => LabelSize.Medium,
                LabelSize.Medium => LabelSize.Large,
                _ => LabelSize.ExtraSmall
            };
            _labelSizeBtn!.Label = LabelSizeToText(_labelSize);
            RedrawMarkers();
            SaveStickyToolPrefs();
        };
        ToolStrip.LeftItems.Add(_labelSizeBtn);

        // The crosshair toggle redraws but is not written to the settings file, so it starts on
        // again on the next launch.
        _crosshairBtn = new WelvalixPillButton { Label = "✚", IsActive = _crosshairVisible };
        _crosshairBtn.Clicked += (_, _) =>
        {
            _crosshairVisible = !_crosshairVisible;
            _crosshairBtn!.IsActive = _crosshairVisible;
            RedrawMarkers();
        };
        ToolStrip.LeftItems.Add(_crosshairBtn);

        // Only flips the flag that hosts read through AutoCentre; the view itself never pans
        // because of it.
        _autoCentreBtn = new WelvalixPillButton { Label = "Auto View", IsActive = _autoCentreActive };
        _autoCentreBtn.Clicked += (_, _) =>
        {
            _autoCentreActive = !_autoCentreActive;
            _autoCentreBtn!.IsActive = _autoCentreActive;
        };
        ToolStrip.LeftItems.Add(_autoCentreBtn);

        // Like Save View to Component, this button only raises an event; the host decides what to
        // centre and calls back into this view.
        _centreComponentBtn = new WelvalixPillButton { Label = "Centre Component" };
        _centreComponentBtn.Clicked += (_, _) => CentreComponentRequested?.Invoke();
        ToolStrip.LeftItems.Add(_centreComponentBtn);

        _saveViewToComponentBtn = new WelvalixPillButton { Label = "💾 Save View to Component" };
        _saveViewToComponentBtn.Clicked += (_, _) => SaveViewToComponentRequested?.Invoke();
        ToolStrip.LeftItems.Add(_saveViewToComponentBtn);

        // Stays disabled until NavigateToImageView first stores a previous framing, then animates
        // back to it over 1200 ms when one is available.
        _previousViewBtn = new WelvalixPillButton { Label = "Previous View", IsEnabled = false };
        _previousViewBtn.Clicked += (_, _) =>
        {
            if (_previousView.TryGet(out double scale, out double tx, out double ty))
                _ = AnimateToTransformAsync(scale, tx, ty, TimeSpan.FromMilliseconds(1200));
        };
        ToolStrip.LeftItems.Add(_previousViewBtn);

        ToolStrip.LeftItems.Add(new TextBlock
        {
            Text = "Transparency",
            Foreground = Brushes.White,
            FontSize = 10,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        });
        // The 0% button starts active, but the SetPinTransparency call after the buttons are added
        // re-syncs all three to the loaded value without writing it back.
        _transp0Btn = new WelvalixPillButton { Label = "0%", IsActive = true };
        _transp50Btn = new WelvalixPillButton { Label = "50%" };
        _transp75Btn = new WelvalixPillButton { Label = "75%" };
        _transp0Btn.Clicked += (_, _) => SetPinTransparency(0, true);
        _transp50Btn.Clicked += (_, _) => SetPinTransparency(50, true);
        _transp75Btn.Clicked += (_, _) => SetPinTransparency(75, true);
        ToolStrip.LeftItems.Add(_transp0Btn);
        ToolStrip.LeftItems.Add(_transp50Btn);
        ToolStrip.LeftItems.Add(_transp75Btn);
        SetPinTransparency(_pinTransparency, false);

        // Applies the loaded rotation to the transform; the rotate button label above already
        // shows the same value.
        _rotateXf.Angle = _rotationDegrees;

        // Starts active and hidden. A click only raises NextUntestedToggled; the host must call
        // SetNextUntestedActive for the pill to change state.
        _nextUntestedBtn = new WelvalixPillButton { Label = "Next:Untested", IsActive = true, IsVisible = false };
        ToolTip.SetTip(_nextUntestedBtn, "Auto-walk advance: ON skips already-tested pins to the next untested one; OFF steps to the next pin in sequence regardless of status (re-walk a tested board pin-by-pin).");
        _nextUntestedBtn.Clicked += (_, _) => NextUntestedToggled?.Invoke();
        ToolStrip.LeftItems.Add(_nextUntestedBtn);

        // Shown and hidden together with Clear Golden, No Test and Blink Domain Pins through
        // SetClearGoldenVisible.
        _capturedSigLabel = new TextBlock
        {
            Text = "Captured signature",
            Foreground = Brushes.White,
            FontSize = 10,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            IsVisible = false
        };
        ToolStrip.LeftItems.Add(_capturedSigLabel);

        _clearGoldenBtn = new WelvalixPillButton { Label = "Clear Golden", IsVisible = false };
        ToolTip.SetTip(_clearGoldenBtn, "Clear Golden: with a PIN selected, resets that pin's golden so its marker returns to pink, ready to re-capture. With a COMPONENT selected (no pin), clears the golden on ALL of that component's pins.");
        _clearGoldenBtn.Clicked += (_, _) => ClearGoldenRequested?.Invoke();
        ToolStrip.LeftItems.Add(_clearGoldenBtn);

        _markNoTestBtn = new WelvalixPillButton { Label = "Mark as No Test", IsVisible = false };
        ToolTip.SetTip(_markNoTestBtn, "Toggle the selected pin's \"No Test\" flag (e.g. an open-circuit pin): it turns blue-green and the Auto walk skips it.");
        _markNoTestBtn.Clicked += (_, _) => MarkNoTestRequested?.Invoke();
        ToolStrip.LeftItems.Add(_markNoTestBtn);

        _blinkDomainBtn = new WelvalixPillButton { Label = "Blink Domain Pins", IsVisible = false };
        ToolTip.SetTip(_blinkDomainBtn, "Briefly blink every pin in the present COMMON domain, so any pin in the wrong domain stands out.");
        _blinkDomainBtn.Clicked += (_, _) => BlinkDomainRequested?.Invoke();
        ToolStrip.LeftItems.Add(_blinkDomainBtn);

        _skipShortsBtn = new WelvalixPillButton { Label = "Skip Shorts", IsVisible = false };
        ToolTip.SetTip(_skipShortsBtn, "Scan every captured signature and auto-skip the pins that are a pure resistance below the Skip Shorts threshold (a short or common-net tie). They turn dark grey and the Auto walk passes over them. Re-run any time; it re-decides from the current signatures.");
        _skipShortsBtn.Clicked += (_, _) => SkipShortsRequested?.Invoke();
        ToolStrip.LeftItems.Add(_skipShortsBtn);

        ToolTip.SetTip(_zoomBtn, "Rubber-band zoom: drag a box on the board to zoom into it.");
        ToolTip.SetTip(_backBtn, "Step back to the previous zoom view.");
        ToolTip.SetTip(_zoomInBtn, "Zoom in.");
        ToolTip.SetTip(_zoomOutBtn, "Zoom out.");
        ToolTip.SetTip(_resetBtn, "Fit the whole board in the window (1:1); rotation is kept.");
        ToolTip.SetTip(_rotateBtn, "Rotate the board image 90 degrees to match how it sits on the bench.");
        ToolTip.SetTip(_labelRotateBtn, "Flip the rotation direction of the edge pin-number labels.");
        ToolTip.SetTip(_labelSizeBtn, "Cycle the pin-label text size (XS / S / M / L).");
        ToolTip.SetTip(_crosshairBtn, "Show or hide the crosshair marking the selected pin.");
        ToolTip.SetTip(_autoCentreBtn, "Auto View: when on, selecting a part automatically pans/zooms the board to it.");
        ToolTip.SetTip(_centreComponentBtn, "Pan the last-selected component back to the centre of the view.");
        ToolTip.SetTip(_saveViewToComponentBtn, "Save the current zoom and position as this component's recall view.");
        ToolTip.SetTip(_previousViewBtn, "Step back one click to the framing you had before the last part-selection jump.");
        ToolTip.SetTip(_transp0Btn, "Pin overlay fully opaque (0% transparent).");
        ToolTip.SetTip(_transp50Btn, "Fade the pin numbering / graphics to 50% so the PCB shows through.");
        ToolTip.SetTip(_transp75Btn, "Fade the pin numbering / graphics to 75% so the PCB shows through.");

        // Disabled buttons such as Back and Previous View still show their tooltips.
        foreach (var item in ToolStrip.LeftItems)
        {
            if (item != null) ToolTip.SetShowOnDisabled(item, true);
        }
    }

    /// <summary>Pan/zoom so the given component is centred. Uses the component's saved view when valid,
    /// otherwise auto-fits its body to about a third of the view.</summary>
    public void CentreOnComponent(string componentKey)
    {
        // Each guard logs a tagged line and returns with the view unchanged: no key, no bitmap, no
        // plan, a host not yet laid out, or a fit that cannot be computed.
        if (string.IsNullOrEmpty(componentKey)) { Console.WriteLine("[CENTRE-DIAG] componentKey empty"); return; }
        if (PcbBitmapImage.Source is not Bitmap bitmap) { Console.WriteLine("[CENTRE-DIAG] bitmap source null"); return; }
        if (_plan == null) { Console.WriteLine("[CENTRE-DIAG] _plan null"); return; }
        double hostW = PcbHost.Bounds.Width;
        double hostH = PcbHost.Bounds.Height;
        if (hostW <= 0 || hostH <= 0) { Console.WriteLine($"[CENTRE-DIAG] host bounds {hostW}x{hostH}"); return; }
        var fit = ComputeFit();
        if (fit.ImageDipToHost <= 0) { Console.WriteLine($"[CENTRE-DIAG] ImageDipToHost {fit.ImageDipToHost}"); return; }
        // pxToHost converts raw bitmap pixels (the plan's units) to zoom-layer DIP. It takes both
        // the bitmap's DIP width and its pixel width, which differ when the image's DPI is not 96.
        double pxToHost = WelvalixPcbCoordSystem.RawPixelToHost(bitmap.Size.Width, bitmap.PixelSize.Width, in fit);
        if (pxToHost <= 0) { Console.WriteLine($"[CENTRE-DIAG] pxToHost {pxToHost}"); return; }

        WelvalixPinMarker? target = null;
        int mc = 0;
        // Only geometry is needed here, so markers are built without the orphaned and amended
        // sets. The loop stops at the first marker of the component, and mc counts the markers
        // scanned for the diagnostic line.
        foreach (var m in WelvalixPinMarkerBuilder.ForImage(_plan, _imageRef, null, null)) { mc++; if (m.ComponentKey == componentKey) { target = m; break; } }
        if (target == null) { Console.WriteLine($"[CENTRE-DIAG] no marker for component={componentKey} imageRef={_imageRef} markers={mc}"); return; }
        Console.WriteLine($"[CENTRE-DIAG] centring on component={componentKey} pxToHost={pxToHost:F3}");

        // The saved camera is looked up by Uid using the same key, so a component found by marker
        // but with no matching Uid falls through to auto-fit.
        var compO = _plan.Components.Find(c => c.Uid == componentKey);
        double targetScale, cxImage, cyImage;
        if (compO != null && WelvalixSavedView.IsValid(compO.Zoom, compO.ViewCentreX, compO.ViewCentreY))
        {
            // A saved per-component camera takes precedence over the automatic framing below.
            targetScale = compO.Zoom;
            cxImage     = compO.ViewCentreX;
            cyImage     = compO.ViewCentreY;
        }
        else
        {
            // Auto-fit so the component box fills ~1/3 of the view.
            targetScale = double.MaxValue;
            // Each dimension limits the zoom so the box takes 33% of the host. Example: host
            // 900×600, box 100×40 px, pxToHost 0.5 gives 0.33·900/50 = 5.94 and 0.33·600/20 = 9.9,
            // so the scale is 5.94.
            if (target.ComponentBoxWidth > 0)  targetScale = Math.Min(targetScale, (.33 * hostW) / (target.ComponentBoxWidth  * pxToHost));
            if (target.ComponentBoxHeight > 0) targetScale = Math.Min(targetScale, (.33 * hostH) / (target.ComponentBoxHeight * pxToHost));
            // When both box dimensions are zero, nothing lowered MaxValue, and the scale falls
            // back to 1.0 centred on the box corner.
            if (targetScale == double.MaxValue) targetScale = 1.0;
            cxImage = target.ComponentBoxLeft + target.ComponentBoxWidth / 2.0;
            cyImage = target.ComponentBoxTop  + target.ComponentBoxHeight / 2.0;
        }
        // Both branches end in the same animated jump, which clamps the scale and records the
        // previous view.
        NavigateToImageView(targetScale, cxImage, cyImage);
    }

    /// <summary>Image-pixel target (zoom + view centre) → animated host-DIP transform. The image point is
    /// mapped through the fit, rotated about the rotation centre, then placed at the host centre.</summary>
    private void NavigateToImageView(double targetScale, double cxImage, double cyImage)
    {
        // The same guards as CentreOnComponent, but without logging; any failure leaves the view
        // and the Previous View slot untouched.
        if (PcbBitmapImage.Source is not Bitmap bitmap) return;
        double hostW = PcbHost.Bounds.Width, hostH = PcbHost.Bounds.Height;
        if (hostW <= 0 || hostH <= 0) return;
        var fit = ComputeFit();
        if (fit.ImageDipToHost <= 0) return;
        double pxToHost = WelvalixPcbCoordSystem.RawPixelToHost(bitmap.Size.Width, bitmap.PixelSize.Width, in fit);
        if (pxToHost <= 0) return;

        // Uses the same 0.1–50 range as ZoomBy and the rubber-band zoom, so saved or computed
        // zooms outside it are cut down.
        targetScale = Math.Clamp(targetScale, .1, 50.0);

        // The framing before the jump is stored even though the animation has not run yet, so
        // Previous View can return to it.
        _previousView.Capture(_userScale, _userTx, _userTy);
        if (_previousViewBtn != null) _previousViewBtn.IsEnabled = true;

        // Forward fit: image pixel → zoom-layer DIP, before rotation.
        double imgXhost = fit.OffsetX + cxImage * pxToHost;
        double imgYhost = fit.OffsetY + cyImage * pxToHost;

        // Rotates by +angle about the rotation centre, the same direction RotateTransform uses
        // with y pointing down, so the result is where the point sits after the first transform in
        // the group.
        double centreX = _rotateXf.CenterX, centreY = _rotateXf.CenterY;
        double degrees = _rotationDegrees * Math.PI / 180.0;
        double cosD = Math.Cos(degrees);
        double sinD = Math.Sin(degrees);
        double dx = imgXhost - centreX;
        double dy = imgYhost - centreY;
        double rotatedX = centreX + (dx * cosD - dy * sinD);
        double rotatedY = centreY + (dx * sinD + dy * cosD);

        // Solves host centre = rotated · scale + translate for the translate. Example: host
        // 800×600, rotated point (500, 200), scale 2 give tx = 400 − 1000 = −600 and ty = 300 −
        // 400 = −100.
        double targetTx = (hostW / 2.0) - rotatedX * targetScale;
        double targetTy = (hostH / 2.0) - rotatedY * targetScale;
        // The task is discarded; a later animation or a user action cancels it through
        // _animateCts.
        _ = AnimateToTransformAsync(targetScale, targetTx, targetTy, TimeSpan.FromMilliseconds(1200));
    }

    /// <summary>Centre on a pin: its saved view when valid, else its owning component, else the pin itself
    /// at the current zoom.</summary>
    public void CentreOnPin(string pinUid)
    {
        // The order of precedence is: the pin's own saved view, then its component's framing, then
        // the pin position itself.
        WelvalixPlanPin? pin = _plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
        if (pin == null) return;
        if (WelvalixSavedView.IsValid(pin.Zoom, pin.ViewCentreX, pin.ViewCentreY))
        {
            // The resolver receives the current _userScale as well as the saved fields and the pin
            // position, and its returned zoom and centre go into the same animated jump.
            var (scale, cx, cy) = WelvalixSavedView.ResolvePinTarget(
                pin.Zoom, pin.ViewCentreX, pin.ViewCentreY, pin.PixelX, pin.PixelY, _userScale);
            NavigateToImageView(scale, cx, cy);
            return;
        }
        if (!string.IsNullOrEmpty(pin.ComponentUid))
        {
            CentreOnComponent(pin.ComponentUid);
            return;
        }
        // Reached only when the pin has no valid saved view and no component; the same resolver is
        // used with the current scale passed in.
        var (s, icx, icy) = WelvalixSavedView.ResolvePinTarget(
            pin.Zoom, pin.ViewCentreX, pin.ViewCentreY, pin.PixelX, pin.PixelY, _userScale);
        NavigateToImageView(s, icx, icy);
    }

    /// <summary>Cancels any in-flight animation so a user action doesn't fight it over the transform.</summary>
    private void CancelAnimation() => _animateCts?.Cancel();

    /// <summary>Eases the user transform to the target over the given duration (cubic in-out). A later call
    /// cancels this loop and starts from the current interpolated values.</summary>
    private async Task AnimateToTransformAsync(double targetScale, double targetTx, double targetTy, TimeSpan duration)
    {
        // Cancelling the previous loop first keeps only one animation writing the user transform
        // at any time.
        _animateCts?.Cancel();
        _animateCts = new CancellationTokenSource();
        var ct = _animateCts.Token;

        // The start values are read after cancelling, so a new animation continues from wherever
        // an interrupted one left off rather than jumping.
        double s0 = _userScale, x0 = _userTx, y0 = _userTy;
        double s1 = targetScale, x1 = targetTx, y1 = targetTy;
        // Progress comes from wall-clock time rather than a frame count, so slow frames shorten
        // the animation's step count but not its length.
        var sw = Stopwatch.StartNew();
        try
        {
            while (sw.Elapsed < duration)
            {
                if (ct.IsCancellationRequested) return;
                double tFrac = Math.Clamp(sw.Elapsed.TotalSeconds / duration.TotalSeconds, 0.0, 1.0);
                // Cubic ease-in-out: t = 0.25 gives 4·0.25³ = 0.0625, and t = 0.75 gives 1 −
                // 0.5³/2 = 0.9375, symmetric about 0.5.
                double eased = tFrac < 0.5 ? 4.0 * tFrac * tFrac * tFrac : 1.0 - Math.Pow(-2.0 * tFrac + 2.0, 3) / 2.0;
                _userScale = s0 + (s1 - s0) * eased;
                _userTx    = x0 + (x1 - x0) * eased;
                _userTy    = y0 + (y1 - y0) * eased;
                ApplyUserTransform();
                // About one frame per 16 ms. The awaited continuation returns to the UI context,
                // so the transform is only written on the UI thread; cancellation during the delay
                // throws TaskCanceledException, which ends the loop.
                await Task.Delay(16, ct);
            }
        }
        catch (TaskCanceledException) { return; }
        // A cancelled run stops wherever it is, leaving the in-between values for the next
        // animation or action to start from.
        if (ct.IsCancellationRequested) return;
        // Snaps to the exact target after the last partial frame. Markers are redrawn only here,
        // not every frame, because they move with the zoom layer's transform anyway.
        _userScale = s1; _userTx = x1; _userTy = y1;
        ApplyUserTransform();
        RedrawMarkers();
    }

    private string? _selectedPinUid;
    /// <summary>
    /// Changing the selected pin redraws, which moves the white selection stroke and the crosshair
    /// to the new pin.
    /// </summary>
    public string? SelectedPinUid
    {
        get => _selectedPinUid;
        set { if (_selectedPinUid != value) { _selectedPinUid = value; RedrawMarkers(); } }
    }

    /// <summary>
    /// Both toggles start on and are not kept in the settings file.
    /// </summary>
    private bool _crosshairVisible = true;  // on by default
    private bool _autoCentreActive = true;
    /// <summary>
    /// The setter always redraws and syncs the button, even when the value does not change.
    /// </summary>
    public bool CrosshairVisible
    {
        get => _crosshairVisible;
        set
        {
            _crosshairVisible = value;
            if (_crosshairBtn != null) _crosshairBtn.IsActive = value;
            RedrawMarkers();
        }
    }
    /// <summary>
    /// Setting this from code does not update the Zoom button's highlight.
    /// </summary>
    public bool ZoomMode { get => _zoomMode; set => _zoomMode = value; }

    /// <summary>
    /// The toolbar fields stay null until BuildToolStrip runs from the constructor; the public
    /// setters still check for null, while internal paths use ! on the assumption that the
    /// constructor has finished.
    /// </summary>
    private WelvalixPillButton? _zoomBtn;
    private WelvalixPillButton? _backBtn;
    private WelvalixPillButton? _zoomInBtn;
    private WelvalixPillButton? _zoomOutBtn;
    private WelvalixPillButton? _resetBtn;
    private WelvalixPillButton? _rotateBtn;
    private WelvalixPillButton? _labelRotateBtn;
    private WelvalixPillButton? _labelSizeBtn;
    private WelvalixPillButton? _crosshairBtn;
    private WelvalixPillButton? _autoCentreBtn;
    private WelvalixPillButton? _centreComponentBtn;
    private WelvalixPillButton? _saveViewToComponentBtn;
    private WelvalixPillButton? _previousViewBtn;
    /// <summary>
    /// Filled by NavigateToImageView before every animated jump and read by the Previous View
    /// button.
    /// </summary>
    private readonly WelvalixPreviousView _previousView = new();

    // Pin transparency tri-state. Opacity lives on MarkerCanvas (WelvalixPinTransparency.OpacityFor maps the percent).
    private WelvalixPillButton? _transp0Btn;
    /// <summary>
    /// The three pills behave as a radio group: SetPinTransparency sets IsActive on exactly the one
    /// that matches the percentage.
    /// </summary>
    private WelvalixPillButton? _transp50Btn;
    private WelvalixPillButton? _transp75Btn;
    private WelvalixPillButton? _clearGoldenBtn;
    private WelvalixPillButton? _markNoTestBtn;
    // Blink Domain Pins: blinks every pin in the present COMMON's domain so any pin in a wrong domain stands out.
    private WelvalixPillButton? _blinkDomainBtn;
    private WelvalixPillButton? _skipShortsBtn;
    // Next:Untested — auto-walk advance rule toggle.
    private WelvalixPillButton? _nextUntestedBtn;
    /// <summary>
    /// A plain text label, not a button; its visibility follows Clear Golden.
    /// </summary>
    private TextBlock? _capturedSigLabel;

    /// <summary>Show/hide the Skip Shorts pill.</summary>
    public void SetSkipShortsVisible(bool visible)
    {
        // These setters are no-ops if called before the toolbar is built.
        if (_skipShortsBtn != null) _skipShortsBtn.IsVisible = visible;
    }
    public void SetNextUntestedVisible(bool visible)
    {
        if (_nextUntestedBtn != null) _nextUntestedBtn.IsVisible = visible;
    }
    public void SetNextUntestedActive(bool active)
    {
        if (_nextUntestedBtn != null) _nextUntestedBtn.IsActive = active;
    }
    /// <summary>True while the Blink Domain Pins timer is running.</summary>
    public bool IsDomainBlinking => _blinkTimer != null;

    private readonly HashSet<string> _blinkPinUids = new();
    /// <summary>
    /// Phase of the blink: rings are drawn only while this is true, and each timer tick flips it.
    /// </summary>
    private bool _blinkOn;
    /// <summary>
    /// Non-null exactly while a blink is running, which is what IsDomainBlinking reports.
    /// </summary>
    private DispatcherTimer? _blinkTimer;

    /// <summary>Blinks the given pins (300 ms toggle) until stopped.</summary>
    public void BlinkDomainPins(IReadOnlyCollection<string> pinUids)
    {
        // Any running blink is stopped first, so repeated calls replace the pin set rather than
        // starting a second timer.
        _blinkTimer?.Stop();
        _blinkTimer = null;
        _blinkPinUids.Clear();
        foreach (var uid in pinUids)
        {
            if (!string.IsNullOrEmpty(uid)) _blinkPinUids.Add(uid);
        }
        // If no usable uid is left after filtering out null and empty ones, the call behaves like
        // StopBlink and resets the button and the markers.
        if (_blinkPinUids.Count == 0)
        {
            StopBlink();
            return;
        }
        // Starts in the on phase and redraws at once, so the rings appear without waiting for the
        // first tick.
        _blinkOn = true;
        if (_blinkDomainBtn != null) _blinkDomainBtn.IsActive = true;
        RedrawMarkers();
        // Each tick flips the phase and rebuilds every marker: rings show for 300 ms and are gone
        // for 300 ms, a 600 ms cycle.
        _blinkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _blinkTimer.Tick += (_, _) =>
        {
            _blinkOn = !_blinkOn;
            RedrawMarkers();
        };
        _blinkTimer.Start();
    }

    public void StopBlink() => StopBlinkCore(true);

    /// <summary>
    /// For callers that are about to redraw anyway; the state is cleared but the canvas keeps the
    /// last frame until their redraw.
    /// </summary>
    public void StopBlinkNoRedraw() => StopBlinkCore(false);

    private void StopBlinkCore(bool redraw)
    {
        _blinkTimer?.Stop();
        _blinkTimer = null;
        _blinkPinUids.Clear();
        _blinkOn = false;
        if (_blinkDomainBtn != null) _blinkDomainBtn.IsActive = false;
        if (redraw) RedrawMarkers();
    }

    /// <summary>Shows/hides the Clear Golden, Mark as No Test and Blink Domain Pins pills and the
    /// captured-signature label.</summary>
    public void SetClearGoldenVisible(bool visible)
    {
        // Hiding these controls also stops a running blink, so the timer cannot keep running
        // behind a button that is no longer shown.
        if (_clearGoldenBtn is not null) _clearGoldenBtn.IsVisible = visible;
        if (_capturedSigLabel is not null) _capturedSigLabel.IsVisible = visible;
        if (_markNoTestBtn is not null) _markNoTestBtn.IsVisible = visible;
        if (_blinkDomainBtn is not null) _blinkDomainBtn.IsVisible = visible;
        if (!visible && IsDomainBlinking) StopBlink();
    }

    /// <summary>Syncs the Mark as No Test pill label and tooltip to the selected pin's current NoTest state.</summary>
    public void SetMarkNoTestState(bool isNoTest)
    {
        // Only the label and tooltip change; the click still just raises MarkNoTestRequested.
        if (_markNoTestBtn is null) return;
        _markNoTestBtn.Label = isNoTest ? "Un-mark No Test" : "Mark as No Test";
        ToolTip.SetTip(_markNoTestBtn, isNoTest
            ? "Un-mark this pin's \"No Test\" flag: it returns to its previous state and the Auto walk tests it again."
            : "Toggle the selected pin's \"No Test\" flag (e.g. an open-circuit pin): it turns blue-green and the Auto walk skips it.");
    }

    private void SetPinTransparency(int percent, bool persist = true)
    {
        _pinTransparency = percent;
        // Opacity is set on the whole marker canvas, so backdrops, rings, dots and labels fade
        // together; the crosshair is on its own canvas and stays fully drawn.
        MarkerCanvas.Opacity = WelvalixPinTransparency.OpacityFor(percent);
        // The ! operators need BuildToolStrip to have created these buttons; this method is first
        // called from there, after they exist.
        _transp0Btn!.IsActive = percent == 0;
        _transp50Btn!.IsActive = percent == 50;
        _transp75Btn!.IsActive = percent == 75;
        // The startup call passes false so that loading a value does not write the file straight
        // back.
        if (persist) SaveStickyToolPrefs();
    }

    private void LoadStickyToolPrefs()
    {
        try
        {
            // With no settings file the defaults stay; any read or parse exception is swallowed
            // and leaves whatever was already assigned.
            string? path = SettingsPath();
            if (path == null || !File.Exists(path)) return;
            WelvalixSettings welvalix = SystemSettings.Load(path).Welvalix;
            // Each value is applied only if it is valid, e.g. a stored PcbRotation of 45 is
            // ignored and the rotation stays 0.
            if (Enum.TryParse<LabelSize>(welvalix.PcbLabelSize, out var size)) _labelSize = size;
            if (Enum.TryParse<LabelRotationMode>(welvalix.PcbLabelRotation, out var rotation)) _labelRotationMode = rotation;
            if (welvalix.PcbTransparency is 0 or 50 or 75) _pinTransparency = welvalix.PcbTransparency;
            if (welvalix.PcbRotation is 0 or 90 or 180 or 270) _rotationDegrees = welvalix.PcbRotation;
        }
        catch
        {
        }
    }

    private void SaveStickyToolPrefs()
    {
        try
        {
            // The file is never created here: with no existing file, nothing is saved.
            string? path = SettingsPath();
            if (path == null || !File.Exists(path)) return;
            // The whole settings file is loaded, four fields are changed and it is saved again, so
            // the other settings are kept; any failure is swallowed and the preferences stay in
            // memory only.
            SystemSettings settings = SystemSettings.Load(path);
            settings.Welvalix.PcbLabelSize = _labelSize.ToString();
            settings.Welvalix.PcbLabelRotation = _labelRotationMode.ToString();
            settings.Welvalix.PcbTransparency = _pinTransparency;
            settings.Welvalix.PcbRotation = _rotationDegrees;
            settings.Save(path);
        }
        catch
        {
        }
    }

    private static string? SettingsPath()
    {
        // The path is built under the root that WelvalixRootResolver finds from the app's base
        // directory; null means no root was found, and both the load and the save then do nothing.
        string? root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
        if (root != null) return System.IO.Path.Combine(root, "settings", "system_settings.json");
        return null;
    }

    /// <summary>
    /// Button text for each size; the default arm only covers values outside the enum.
    /// </summary>
    private static string LabelSizeToText(LabelSize size) => size switch
    {
        LabelSize.ExtraSmall => "Aa(XS)",
        LabelSize.Small => "Aa(S)",
        LabelSize.Medium => "Aa(M)",
        LabelSize.Large => "Aa(L)",
        _ => "Aa"
    };

    public void SetImage(string relativePath, string planSourcePath)
    {
        // An empty path clears the image and markers and shows the placeholder, but keeps the
        // plan, so markers come back once an image is set again.
        if (string.IsNullOrEmpty(relativePath))
        {
            _loadedImageFull = null;
            PcbPlaceholderText.IsVisible = true;
            ReplaceBitmap(null);
            MarkerCanvas.Children.Clear();
            return;
        }
        try
        {
            string? full = ResolveImagePath(relativePath, planSourcePath);
            if (full != null)
            {
                // When the same file is already shown, nothing happens, so a repeated call keeps
                // the current zoom, pan and history.
                if (WelvalixPcbImageLoadDecision.ShouldReload(full, _loadedImageFull, PcbBitmapImage.Source != null))
                {
                    ReplaceBitmap(new Bitmap(full));
                    _loadedImageFull = full;
                    PcbPlaceholderText.IsVisible = false;
                    // A new image resets the zoom to the fit for the current rotation and empties
                    // the history, since saved states describe the old image's framing.
                    ResetUserTransform();
                    _history.Clear();
                    _backBtn!.IsEnabled = false;
                    RedrawMarkers();
                }
            }
            else
            {
                // No resolvable path: the placeholder names the relative path that was asked for,
                // and the previous bitmap is dropped.
                _loadedImageFull = null;
                PcbPlaceholderText.Text = "PCB image not found: " + relativePath;
                PcbPlaceholderText.IsVisible = true;
                ReplaceBitmap(null);
                MarkerCanvas.Children.Clear();
            }
        }
        catch (Exception ex)
        {
            // Any exception while loading is reported only by its type name, and the view ends in
            // the same empty state as a missing file.
            _loadedImageFull = null;
            PcbPlaceholderText.Text = "PCB image load failed: " + ex.GetType().Name;
            PcbPlaceholderText.IsVisible = true;
            ReplaceBitmap(null);
            MarkerCanvas.Children.Clear();
        }
    }

    private void ReplaceBitmap(Bitmap? next)
    {
        var old = PcbBitmapImage.Source as Bitmap;
        PcbBitmapImage.Source = next;
        if (old != null && !ReferenceEquals(old, next)) old.Dispose();
    }

    public void SetPlan(WelvalixPlanFile plan, string imageRef = "", IReadOnlyCollection<string>? orphanedPinUids = null, IReadOnlyCollection<string>? amendedPinUids = null)
    {
        // Replaces the plan and both marker sets and redraws; zoom, pan and selection keys are
        // left as they are, even if they no longer match the new plan.
        _plan = plan;
        // A null image reference becomes an empty string before it is handed to the marker
        // builder.
        _imageRef = imageRef ?? "";
        _orphanedPinUids = orphanedPinUids;
        _amendedPinUids = amendedPinUids;
        RedrawMarkers();
    }

    public event Action? CommonDoneClicked;
    /// <summary>
    /// The text is rewritten on every call, including calls that hide the banner.
    /// </summary>
    public void SetCommonHalt(bool show, string? commonName = null)
    {
        // The common name, when given, is appended in brackets after the fixed instruction.
        CommonHaltText.Text = string.IsNullOrEmpty(commonName)
            ? "Attach COMMON lead to the point shown"
            : "Attach COMMON lead to the point shown  (" + commonName + ")";
        CommonHaltBanner.IsVisible = show;
    }

    /// <summary>Shows the blinking amend banner for the given pin; an empty label hides it.</summary>
    public void SetAmendArmed(string? pinLabel)
    {
        // An empty or null label stops the flash timer and hides the banner; the timer object is
        // kept for the next arm.
        if (string.IsNullOrEmpty(pinLabel))
        {
            _amendFlashTimer?.Stop();                                                                     //stop the blinker,
            AmendArmedBanner.IsVisible = false;                                                           //hide
            return;
        }
        AmendArmedText.Text = "●  " + WelvalixRibbonPolicy.AmendBannerText(true, pinLabel);                  //banner shows which pin is being amended
        AmendArmedBanner.IsVisible = true;
        AmendArmedBanner.Opacity = 1;                                                                     //steady, then…
        // …blink it gently so the operator can see amend is armed.
        if (_amendFlashTimer == null)
        {
            // Created once and reused by later calls. Each tick swaps the opacity between 1 and
            // 0.2, so the banner changes every 450 ms.
            _amendFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _amendFlashTimer.Tick += (_, _) => AmendArmedBanner.Opacity = AmendArmedBanner.Opacity < 1 ? 1 : 0.2;
        }
        // Starting the reused timer again on each call is harmless because a DispatcherTimer that
        // is already running simply keeps running.
        _amendFlashTimer.Start();
    }
    public void ResetView()
    {
        // Cancels any jump, saves the current view so Back can return to it, then refits; the
        // rotation is not changed.
        CancelAnimation();
        PushHistory();
        ResetUserTransform();
        RedrawMarkers();
    }

    public void ResetRotation()
    {
        // Only the angle and the button label change; pan and zoom stay as they are, no history is
        // pushed and nothing is saved.
        _rotationDegrees = 0;
        _rotateXf.Angle = 0;
        _rotateBtn!.Label = "0°";
        RedrawMarkers();
    }
    public void Rotate90()
    {
        // An animation still running would overwrite the translate computed below, so it is
        // cancelled first.
        CancelAnimation();
        // Keep the image point under the view centre at the view centre after the 90° turn; zoom is unchanged.
        double hostW = PcbHost.Bounds.Width, hostH = PcbHost.Bounds.Height;
        // The view is only re-centred when the host is laid out and the scale is positive;
        // otherwise only the angle changes.
        if (hostW > 0 && hostH > 0 && _userScale > 0)
        {
            double hostCx = hostW / 2.0, hostCy = hostH / 2.0;
            // (a) the zoom-layer point under the view centre before turning.
            double qx = (hostCx - _userTx) / _userScale, qy = (hostCy - _userTy) / _userScale;
            // (b) rotate it 90° about the rotation centre.
            double centreX = _rotateXf.CenterX, centreY = _rotateXf.CenterY;
            double lx = qx - centreX, ly = qy - centreY;
            // A 90° clockwise turn about (cx, cy) maps the offset (lx, ly) to (−ly, lx). Example:
            // centre (400, 300) and q = (500, 300) give l = (100, 0) and v = (400, 400).
            double vx = centreX - ly, vy = centreY + lx;
            // (c) re-pin that rotated point to the view centre.
            _userTx = hostCx - vx * _userScale;
            _userTy = hostCy - vy * _userScale;
            // Continuing the example at scale 1: tx = 400 − 400 = 0 and ty = 300 − 400 = −100, so
            // the point that was under the view centre is still there. The scale transform is not
            // touched and no history is pushed.
            _translateXf.X = _userTx; _translateXf.Y = _userTy;
        }
        // Modulo keeps the angle in 0–270, e.g. 270 + 90 becomes 0.
        _rotationDegrees = (_rotationDegrees + 90) % 360;
        _rotateXf.Angle = _rotationDegrees;
        // Raised directly because ApplyUserTransform is not called on this path.
        ViewportChanged?.Invoke();
    }

    // ---- Zoom controls ----
    /// <summary>Zoom steps (+ / −) apply a factor relative to the current scale, centred on the current
    /// view centre.</summary>
    public void ZoomBy(double factor)
    {
        // Does nothing without a bitmap or a laid-out host, so toolbar clicks before the image
        // loads do not change the scale.
        if (PcbBitmapImage.Source == null) return;
        double hostW = PcbHost.Bounds.Width;
        double hostH = PcbHost.Bounds.Height;
        if (hostW <= 0 || hostH <= 0) return;

        CancelAnimation();
        // Each step is pushed into history, so Back undoes zoom steps one at a time.
        PushHistory();
        // At the limits the step has no effect: 50 · 1.25 stays 50 and 0.1 · 0.8 stays 0.1.
        double newScale = Math.Clamp(_userScale * factor, .1, 50.0);

        // Keep the current view centre point fixed.
        double preImageX = (hostW / 2.0 - _userTx) / _userScale;
        // The zoom-layer point under the host centre must be found with the old scale, before the
        // scale is replaced.
        double preImageY = (hostH / 2.0 - _userTy) / _userScale;
        _userScale = newScale;
        // Example: host 800×600, scale 1, translate 0, factor 1.25: the pre point is (400, 300),
        // so tx = 400 − 500 = −100 and ty = 300 − 375 = −75.
        _userTx = hostW / 2.0 - preImageX * newScale;
        _userTy = hostH / 2.0 - preImageY * newScale;
        ApplyUserTransform();
    }

    public void ZoomBack()
    {
        // With an empty history this does nothing; a restored entry brings back rotation as well
        // as zoom and pan.
        if (!_history.TryPop(out var prev)) return;
        _userScale = prev.Scale;
        _userTx    = prev.Tx;
        _userTy    = prev.Ty;
        _rotationDegrees = prev.RotationDegrees;
        _rotateXf.Angle = prev.RotationDegrees;
        _rotateBtn!.Label = $"{prev.RotationDegrees}°";
        ApplyUserTransform();
        RedrawMarkers();
        // Back stays enabled only while older states remain.
        _backBtn!.IsEnabled = _history.Count > 0;
    }

    /// <summary>
    /// Called before each change that Back should undo: zoom steps, resets and rubber-band zooms.
    /// Pans and animated jumps do not push.
    /// </summary>
    private void PushHistory()
    {
        _history.Push(new WelvalixPcbViewState(_userScale, _userTx, _userTy, _rotationDegrees));
        _backBtn!.IsEnabled = true;
    }

    // ---- Shutter flash ----
    // A 16 ms tick decrements the overlay opacity from 0.9 by 0.16 until it reaches zero, then hides it.
    public void FlashShutter()
    {
        // Stopping the earlier timer lets a rapid second flash restart from full brightness
        // instead of two timers fighting over the opacity.
        _shutterTimer?.Stop();
        ShutterFlash.IsVisible = true;
        // op is captured by this call's tick handler only, so every flash counts down on its own
        // copy.
        double op = 0.9;
        ShutterFlash.Opacity = op;

        _shutterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _shutterTimer.Tick += (_, _) =>
        {
            op -= 0.16;
            // The sequence is 0.74, 0.58, 0.42, 0.26, 0.10 and then below zero, so the overlay is
            // gone after six ticks, about 96 ms.
            if (op <= 0)
            {
                ShutterFlash.Opacity = 0;
                ShutterFlash.IsVisible = false;
                _shutterTimer?.Stop();
                _shutterTimer = null;
            }
            else
            {
                ShutterFlash.Opacity = op;
            }
        };
        _shutterTimer.Start();
    }

    // Centre the component under the view — pan only, at the current zoom.
    public void CentreComponentPanOnly(string componentKey)
    {
        // WelvalixComponentCentroid gives the component's centre in image pixels, or no value when
        // there is no plan or no such component, in which case nothing moves.
        var d = WelvalixComponentCentroid.Of(_plan, componentKey);
        // Passing the current scale keeps the zoom and animates only the pan, although the scale
        // is still clamped to 0.1–50.
        if (d.HasValue) NavigateToImageView(_userScale, d.Value.Item1, d.Value.Item2);
    }
    /// <summary>Per-component view save: writes the current render zoom, the current view centre (image
    /// pixels) and the label settings into the component.</summary>
    public void SaveViewToComponent(WelvalixPlanComponent component)
    {
        // The centre comes back as (0, 0) when no bitmap or layout is available, and that value is
        // saved as is.
        var (centreX, centreY) = CurrentViewCentreInImagePixels();
        // Zoom is stored as the user multiplier over the fit and the centre in image pixels, which
        // is the pair NavigateToImageView and CentreOnComponent read back.
        component.Zoom        = _userScale;
        component.ViewCentreX = centreX;
        component.ViewCentreY = centreY;
        // The label size is stored as its point value and the rotation as +90 or −90, the enums'
        // integer values.
        component.LabelSize     = (int)_labelSize;
        component.LabelRotation = (int)_labelRotationMode;
    }

    /// <summary>Host view centre → image pixels: undo the user transform, un-rotate about the rotation
    /// centre, then invert the fit.</summary>
    private (double centreX, double centreY) CurrentViewCentreInImagePixels()
    {
        // (0, 0) is returned whenever the mapping cannot be computed, which is the same value as a
        // real view centre at the image's top-left corner.
        if (PcbBitmapImage.Source is not Bitmap bitmap) return (0, 0);
        double hostW = PcbHost.Bounds.Width, hostH = PcbHost.Bounds.Height;
        if (hostW <= 0 || hostH <= 0) return (0, 0);
        var fit = ComputeFit();
        if (fit.ImageDipToHost <= 0) return (0, 0);
        double pxToHost = WelvalixPcbCoordSystem.RawPixelToHost(bitmap.Size.Width, bitmap.PixelSize.Width, in fit);
        if (pxToHost <= 0) return (0, 0);
        // Zoom-layer-local DIP of the host centre (not yet compensated for rotation).
        double zoomLocalX = (hostW / 2.0 - _userTx) / _userScale;
        // First undo scale and translate: the host centre in zoom-layer coordinates, still
        // rotated.
        double zoomLocalY = (hostH / 2.0 - _userTy) / _userScale;
        // Compensate the rotation: rotate by -d about the rotation centre.
        double rad = -_rotationDegrees * Math.PI / 180.0;
        // Rotating by −angle undoes the forward rotation. Example: angle 90, centre (400, 300),
        // local (400, 400) gives offset (0, 100) and un-rotated (500, 300), the point Rotate90's
        // example started from.
        double cosD = Math.Cos(rad);
        double sinD = Math.Sin(rad);
        double centreX = _rotateXf.CenterX;
        double centreY = _rotateXf.CenterY;
        double dx = zoomLocalX - centreX;
        double dy = zoomLocalY - centreY;
        double unRotX = centreX + (dx * cosD - dy * sinD);
        double unRotY = centreY + (dx * sinD + dy * cosD);
        // Zoom-layer DIP → image pixel (inverse fit).
        return ((unRotX - fit.OffsetX) / pxToHost, (unRotY - fit.OffsetY) / pxToHost);
    }

    private void ResetUserTransform()
    {
        // The base scale is 1.0 for 0° and 180°, and smaller for 90° and 270° when the turned
        // image would not otherwise fit.
        _userScale = ComputeFitAfterRotationScale();
        // Scale about the rotation centre so the (rotated) image stays centred.
        double cx = _rotateXf.CenterX, cy = _rotateXf.CenterY;
        // Scaling about the rotation centre keeps it fixed: t = c·(1 − s). With centre (400, 300)
        // and s = 0.75, t = (100, 75), and 0.75·400 + 100 = 400.
        _userTx = cx * (1.0 - _userScale);
        _userTy = cy * (1.0 - _userScale);
        ApplyUserTransform();
    }
    /// <summary>After a 90/270 rotation the rendered image's width and height swap, so shrink the scale until
    /// it fits the host. Even rotations return 1.0.</summary>
    private double ComputeFitAfterRotationScale()
    {
        // For 0° and 180° the fitted image already fits, so no shrink is needed.
        if (_rotationDegrees % 180 == 0) return 1.0;
        if (PcbBitmapImage.Source is not Bitmap) return 1.0;
        double hostW = PcbHost.Bounds.Width, hostH = PcbHost.Bounds.Height;
        if (hostW <= 0 || hostH <= 0) return 1.0;
        var fit = ComputeFit();
        // The rendered size of the image as fitted before rotation; a quarter turn swaps its width
        // and height.
        if (fit.RenderedW <= 0 || fit.RenderedH <= 0) return 1.0;
        double ratioW = fit.RenderedH;     // width of the rotated image
        double ratioH = fit.RenderedW;     // height of the rotated image
        // Example: host 800×600 and rendered 800×450; turned it is 450 wide and 800 tall, so
        // min(800/450, 600/800) = 0.75.
        return Math.Min(hostW / ratioW, hostH / ratioH);
    }

    /// <summary>
    /// The one place that writes scale and translate from the user fields; Rotate90 writes the
    /// translate directly and raises ViewportChanged itself.
    /// </summary>
    private void ApplyUserTransform()
    {
        _scaleXf.ScaleX = _userScale;
        _scaleXf.ScaleY = _userScale;
        _translateXf.X = _userTx;
        _translateXf.Y = _userTy;
        // The crosshair thickness follows the zoom here without a marker rebuild, including on
        // every animation frame.
        UpdateCrosshairStroke();
        // Raised on every call, so during an animation listeners hear about each frame, roughly
        // every 16 ms.
        ViewportChanged?.Invoke();
    }

    /// <summary>Fires whenever the viewport changes — rotation, zoom or pan. Carries no data; consumers read
    /// GetViewport / CurrentRotationDegrees.</summary>
    public event Action? ViewportChanged;

    /// <summary>Current viewport in image-pixel space: view centre, visible width/height, image pixel size
    /// and rotation.</summary>
    public WelvalixPcbViewport GetViewport()
    {
        // Returns the default struct when no bitmap, no layout or no positive scale is available.
        if (PcbBitmapImage.Source is not Bitmap bitmap) return default;
        double hostW = PcbHost.Bounds.Width, hostH = PcbHost.Bounds.Height;
        if (hostW <= 0 || hostH <= 0 || _userScale <= 0) return default;
        var fit = ComputeFit();
        double pxToHost = WelvalixPcbCoordSystem.RawPixelToHost(bitmap.Size.Width, bitmap.PixelSize.Width, in fit);
        if (pxToHost <= 0) return default;
        var (cx, cy) = CurrentViewCentreInImagePixels();
        // Host DIP per image pixel. Example: pxToHost 0.5 and scale 2 give 1, so an 800-DIP-wide
        // host shows 800 image pixels.
        double hostPerImagePx = pxToHost * _userScale;
        // The visible width and height are measured along the host's axes and are not swapped for
        // rotation; the rotation is returned alongside so readers can interpret them.
        return new WelvalixPcbViewport(cx, cy, hostW / hostPerImagePx, hostH / hostPerImagePx, bitmap.PixelSize.Width, bitmap.PixelSize.Height, _rotationDegrees);
    }

    // ---- Internal layout ----

    /// <summary>Image-to-host fit for the current bitmap and host bounds (delegates to
    /// WelvalixPcbCoordSystem.ComputeFit) and logs the inputs.</summary>
    private WelvalixPcbCoordSystem.Fit ComputeFit()
    {
        // Returns the default fit, with zero factors, when no bitmap is loaded; every caller
        // checks ImageDipToHost or pxToHost before using it.
        if (PcbBitmapImage.Source is not Bitmap bitmap) return default;
        double hostW = PcbHost.Bounds.Width, hostH = PcbHost.Bounds.Height;
        // The fit is computed from the bitmap's DIP size, not its pixel size; raw pixel
        // coordinates reach the host only through RawPixelToHost.
        var fit = WelvalixPcbCoordSystem.ComputeFit(bitmap.Size.Width, bitmap.Size.Height, hostW, hostH);
        var imgB = PcbBitmapImage.Bounds;
        // Logs on every call, including from each pointer move during a pin drag and from every
        // redraw.
        Console.WriteLine(
            $"[PCB-FIT] host=({hostW:F0},{hostH:F0}) " +
            $"img.Size=({bitmap.Size.Width:F0},{bitmap.Size.Height:F0}) " +
            $"img.Px=({bitmap.PixelSize.Width},{bitmap.PixelSize.Height}) " +
            $"factor={fit.ImageDipToHost:F3} " +
            $"rendered=({fit.RenderedW:F1},{fit.RenderedH:F1}) " +
            $"offset=({fit.OffsetX:F1},{fit.OffsetY:F1}) " +
            $"Image.Bounds=({imgB.X:F1},{imgB.Y:F1},{imgB.Width:F1},{imgB.Height:F1}) " +
            $"ZoomLayer.Bounds=({ZoomLayer.Bounds.Width:F1},{ZoomLayer.Bounds.Height:F1})");
        return fit;
    }

    // ---- Rendering ----
    // Diagonal stripe pattern behind a selected component's box: alpha 51/255, 4px stripes on an 8px
    // period, rotated 45°.
    private static Avalonia.Media.IBrush BuildZebraBrush(Color baseColour)
    {
        // Only the base colour's RGB is kept; its own alpha is replaced by the fixed stripe alpha.
        var fillColor = Color.FromArgb(51, baseColour.R, baseColour.G, baseColour.B);
        var drawing = new GeometryDrawing
        {
            Brush = new SolidColorBrush(fillColor),
            Geometry = new RectangleGeometry(new Rect(0, 0, 4, 8))
        };
        // One 8×8 tile holds a filled 4×8 strip, so half of each tile is coloured; tiling gives
        // vertical stripes that the 45° transform below turns diagonal.
        var tileBrush = new DrawingBrush
        {
            TileMode = TileMode.Tile,
            SourceRect = new RelativeRect(0, 0, 8, 8, RelativeUnit.Absolute),
            DestinationRect = new RelativeRect(0, 0, 8, 8, RelativeUnit.Absolute),
            Stretch = Stretch.None,
            Drawing = drawing
        };
        tileBrush.Transform = new RotateTransform { Angle = 45 };
        return tileBrush;
    }

    /// <summary>Header colour of a component's pins — used for the box outline + zebra fill. Returns
    /// Colors.White when the component key is empty or the component has no pins.</summary>
    private Color ColourForComponent(string componentKey)
    {
        // Falls back to white with no plan or key, and when no pin maps to the key through
        // WelvalixPinMarkerBuilder.ComponentKey.
        if (string.IsNullOrEmpty(componentKey) || _plan == null) return Colors.White;
        // Every pin in the plan is scanned on each call, and this runs once per redraw with a
        // selected component.
        var pinsForComponent = new List<WelvalixPlanPin>();
        foreach (var p in _plan.Pins)
            if (WelvalixPinMarkerBuilder.ComponentKey(p) == componentKey) pinsForComponent.Add(p);
        if (pinsForComponent.Count == 0) return Colors.White;
        // The grouping helper's colour string for those pins is parsed into the outline and stripe
        // colour.
        return Color.Parse(WelvalixTestPointGrouping.HeaderColourFor(pinsForComponent));
    }

    /// <summary>Returns the ComponentKey whose box (at least one dot wide, plus a 6 image-px apron) contains
    /// the host-space click position, or null if none. Skips components with empty box dimensions.</summary>
    private string? HitTestComponent(Point hostPos)
    {
        // Any failure to map the click returns null, which the press handler treats as a click on
        // empty board.
        if (_plan == null) return null;
        if (!TryConvertHostToImagePixel(hostPos, out double imgPxX, out double imgPxY)) return null;
        // Markers are checked in builder order and the first containing box wins, so overlapping
        // components resolve to whichever comes first.
        foreach (var m in WelvalixPinMarkerBuilder.ForImage(_plan, _imageRef, null, null))
        {
            // Skipped only when both dimensions are zero; a single-row component with zero height
            // is still hit through the one-dot minimum.
            if (m.ComponentBoxWidth <= 0 && m.ComponentBoxHeight <= 0) continue;
            double boxW = Math.Max(m.ComponentBoxWidth,  DotDiameter_ImagePx);
            double boxH = Math.Max(m.ComponentBoxHeight, DotDiameter_ImagePx);
            double cx = m.ComponentBoxLeft + m.ComponentBoxWidth  / 2.0;
            double cy = m.ComponentBoxTop  + m.ComponentBoxHeight / 2.0;
            // Example: box at (100, 50) sized 4×30: boxW = max(4, 14) = 14, centre (102, 65), so
            // the hit area runs from x 89 to 115 and y 44 to 86, and a click at (90, 60) selects
            // it.
            double boxL = cx - boxW / 2.0 - 6.0;
            double boxT = cy - boxH / 2.0 - 6.0;
            double boxR = cx + boxW / 2.0 + 6.0;
            double boxB = cy + boxH / 2.0 + 6.0;
            if (imgPxX >= boxL && imgPxX <= boxR && imgPxY >= boxT && imgPxY <= boxB)
                return m.ComponentKey;
        }
        return null;
    }

    // ---- Create-component wizard ----
    /// <summary>Start the click-around wizard for a new component with the given request.</summary>
    public void StartCreateWizard(WelvalixCreateComponentRequest request)
    {
        // The state starts before the overlay is shown, so UpdateWizardOverlay reads the new
        // request and its first anchor pin.
        _wizardState.Start(request);
        WizardOverlay.IsVisible = true;
        // The overlay border pulses with the shared placement pulse; subscribed only while the wizard is active.
        if (_wizardPulseHandler == null)
        {
            // Mapping example: level 0.6 gives alpha 50, 0.8 gives 50 + 205·0.5 ≈ 152, and 1.0
            // gives 255; levels below 0.6 stay at 50.
            _wizardPulseHandler = level =>                                  // swing 0.6..1.0, keep the colour, vary the alpha.
            {
                double wAlpha = (level - 0.6) / 0.4;
                byte wA = (byte)(50 + (255 - 50) * Math.Clamp(wAlpha, 0.0, 1.0));
                WizardOverlay.BorderBrush = new SolidColorBrush(Color.FromArgb(wA, 0x2B, 0x90, 0xDC), 1);
            };
            // The null check keeps a restart while the wizard is already open from subscribing a
            // second handler.
            WelvalixPlacementPulse.Instance.Subscribe(_wizardPulseHandler);
        }
        UpdateWizardOverlay();
        // Raised last, after the overlay shows the first prompt.
        WizardStarted?.Invoke(request);
    }

    private void CancelWizard()
    {
        // Order: clear the state, hide the overlay and stop the pulse, then tell listeners.
        _wizardState.Cancel();
        HideWizardOverlay();
        WizardCancelled?.Invoke();
    }

    /// <summary>Exit the create-component wizard quietly — cancel, hide the overlay and repaint without
    /// firing WizardCancelled.</summary>
    public void ExitCreateWizard()
    {
        // Does nothing when no wizard is active, so hosts can call it freely.
        if (!_wizardState.IsActive) return;
        _wizardState.Cancel();
        HideWizardOverlay();
        RedrawMarkers();
    }

    /// <summary>Hide the overlay and unsubscribe the border pulse.</summary>
    private void HideWizardOverlay()
    {
        WizardOverlay.IsVisible = false;
        // Every exit path (finish, completing click, cancel, exit) goes through here, so the pulse
        // subscription is dropped in all of them.
        if (_wizardPulseHandler != null) { WelvalixPlacementPulse.Instance.Unsubscribe(_wizardPulseHandler); _wizardPulseHandler = null; }
    }

    private void UpdateWizardOverlay()    // prompt only; Cancel hidden, Finish shown for freeform shapes once a point exists
    {
        // An inactive state hides the overlay, so calling this after a cancel cannot show a stale
        // prompt.
        if (!_wizardState.IsActive) { HideWizardOverlay(); return; }
        var r = _wizardState.Request!.Value;
        WizardPromptText.Text = WelvalixCreateWizardPrompt.Text(r.Shape, _wizardState.NextAnchorPin);
        WizardCancelBtn.IsVisible  = false;
        // Finish appears only for freeform shapes with at least one collected point; other shapes
        // finish on their own when the press handler sees IsComplete.
        WizardFinishBtn.IsVisible  = _wizardState.IsFreeform && _wizardState.Collected.Count > 0;
        WizardFinishBtn.IsEnabled  = _wizardState.IsFreeform && _wizardState.Collected.Count > 0;
    }

    /// <summary>Convert a host-space pointer position to image-pixel coordinates: undo the user transform,
    /// un-rotate about the rotation centre, then invert the fit.</summary>
    private bool TryConvertHostToImagePixel(Point hostPos, out double imgPxX, out double imgPxY)
    {
        imgPxX = imgPxY = 0;
        // False when there is no bitmap or usable fit; both outs are then 0.
        if (PcbBitmapImage.Source is not Bitmap bitmap) return false;
        var fit = ComputeFit();
        if (fit.ImageDipToHost <= 0) return false;
        double pxToHost = WelvalixPcbCoordSystem.RawPixelToHost(bitmap.Size.Width, bitmap.PixelSize.Width, in fit);
        if (pxToHost <= 0) return false;

        // This is the exact reverse of NavigateToImageView's forward mapping: undo translate and
        // scale, rotate by −angle about the same centre, then undo the fit offset and pxToHost.
        double localX = (hostPos.X - _userTx) / _userScale;
        double localY = (hostPos.Y - _userTy) / _userScale;
        double rad = -_rotationDegrees * Math.PI / 180.0;
        double cosD = Math.Cos(rad);
        double sinD = Math.Sin(rad);
        double centreX = _rotateXf.CenterX;
        double centreY = _rotateXf.CenterY;
        double dx = localX - centreX;
        double dy = localY - centreY;
        double rx = centreX + dx * cosD - dy * sinD;
        double ry = centreY + dx * sinD + dy * cosD;
        // Continuing CurrentViewCentreInImagePixels' example: an un-rotated point (500, 300) with
        // fit offset (0, 75) and pxToHost 0.5 maps to image pixel (1000, 450).
        imgPxX = (rx - fit.OffsetX) / pxToHost;
        imgPxY = (ry - fit.OffsetY) / pxToHost;
        return true;
    }

    // ---- Pointer / zoom handling ----

    private void OnPcbPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Without a bitmap the view ignores presses; only the left button does anything.
        if (PcbBitmapImage.Source == null) return;
        if (!e.GetCurrentPoint(PcbHost).Properties.IsLeftButtonPressed) return;

        Point hostPos = e.GetPosition(PcbHost);

        // Create-component wizard mode — a left-click places the next pin anchor.
        if (_wizardState.IsActive)
        {
            // If the position cannot be converted the click is still swallowed, so a wizard click
            // never starts a pan.
            if (TryConvertHostToImagePixel(hostPos, out double imgPxX, out double imgPxY))
            {
                // The index is read before RecordClick, so WizardAnchorPlaced reports the anchor
                // this click filled even if recording moves on to the next one.
                int placed = _wizardState.NextAnchorPin;
                _wizardState.RecordClick(imgPxX, imgPxY);
                WizardAnchorPlaced?.Invoke(placed, imgPxX, imgPxY);
                RedrawMarkers();
                // Non-freeform shapes complete here, on the click that fills the last anchor; the
                // same copy-then-cancel order as the Finish button is used.
                if (_wizardState.IsComplete)
                {
                    var done = _wizardState.Request!.Value;
                    var collected = new List<(double, double)>(_wizardState.Collected);
                    HideWizardOverlay();
                    _wizardState.Cancel(); // clears request + Collected
                    WizardCompleted?.Invoke(done, collected);
                }
                else
                {
                    UpdateWizardOverlay();
                }
            }
            // Every press during the wizard is consumed, including ones that could not be
            // converted.
            e.Handled = true;
            return;
        }

        // Marker shapes handle their own pointer press.
        if (e.Source is Ellipse || e.Source is Avalonia.Controls.Shapes.Rectangle) return;

        // Component selection (not in zoom mode).
        if (!_zoomMode)
        {
            // A click inside a component box selects it and returns before any pan starts; in zoom
            // mode this step is skipped so the rubber band can start over components.
            string? hitComponentKey = HitTestComponent(hostPos);
            if (hitComponentKey != null)
            {
                SelectedComponentKey = hitComponentKey;
                ComponentClicked?.Invoke(hitComponentKey);
                e.Handled = true;
                return;
            }
            // Empty host area — deselect the component.
            if (_selectedComponentKey != null)
            {
                // A miss clears the selection and falls through, so the same press also starts a
                // pan.
                SelectedComponentKey = null;
                ComponentClicked?.Invoke(null);
            }
        }

        // Start a pan drag, or a rubber-band zoom in zoom mode.
        CancelAnimation();
        // An animated jump is cancelled first so the pan starts from the current translate.
        _dragStart = hostPos;
        _isDragging = true;
        _dragStartTx = _userTx;
        _dragStartTy = _userTy;
        // In zoom mode the same drag draws the rubber band instead of panning; the box starts at
        // zero size at the press point.
        if (_zoomMode)
        {
            ZoomRect.IsVisible = true;
            UpdateZoomRect(_dragStart, _dragStart);
        }
        e.Handled = true;
    }

    private void OnPcbPointerMoved(object? sender, PointerEventArgs e)
    {
        // A pin drag takes precedence over panning; the pointer was captured to PcbHost on press,
        // so moves keep arriving even outside the marker.
        if (_dragPinUid != null && _plan != null)
        {
            Point hostPos = e.GetPosition(PcbHost);
            if (TryConvertHostToImagePixel(hostPos, out double imgPxX, out double imgPxY))
            {
                // The pin in the plan is updated in place and the whole canvas rebuilt on every
                // move event.
                var pin = _plan.Pins.FirstOrDefault(p => p.Uid == _dragPinUid);
                if (pin != null)
                {
                    pin.PixelX = imgPxX;
                    pin.PixelY = imgPxY;
                    RedrawMarkers();
                }
            }
            return;
        }

        // Moves without a press in progress do nothing.
        if (!_isDragging) return;
        Point delta = e.GetPosition(PcbHost);

        if (_zoomMode)
        {
            UpdateZoomRect(_dragStart, delta);
        }
        else
        {
            // Pan: translate by the pointer movement in host DIP.
            _userTx = _dragStartTx + (delta.X - _dragStart.X);
            // Example: pressed at (100, 100) with translate 0, pointer now at (130, 90): translate
            // becomes (30, −10).
            _userTy = _dragStartTy + (delta.Y - _dragStart.Y);
            ApplyUserTransform();
        }
    }

    private void OnPcbPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Ending a pin drag raises PinMoved with the pin's final position from the plan, releases
        // the capture and stops there.
        if (_dragPinUid != null && _plan != null)
        {
            var pin = _plan.Pins.FirstOrDefault(p => p.Uid == _dragPinUid);
            // If the pin vanished from the plan during the drag, no event is raised but the drag
            // still ends.
            if (pin != null) PinMoved?.Invoke(_dragPinUid, pin.PixelX, pin.PixelY);
            _dragPinUid = null;
            e.Pointer.Capture(null);
            e.Handled = true;
            return;
        }

        if (!_isDragging) return;
        _isDragging = false;
        // A pan ends here without a history entry, so Back skips over pans.
        if (!_zoomMode) return;

        ZoomRect.IsVisible = false;
        Point p2 = e.GetPosition(PcbHost);
        // A pure click (no real drag) shouldn't zoom — guard a tiny box.
        if (Math.Abs(p2.X - _dragStart.X) < 5 || Math.Abs(p2.Y - _dragStart.Y) < 5) return;

        // A box under 5 DIP in either direction was rejected just above, e.g. a 200×3 strip is
        // treated as a click and does nothing.
        ZoomToHostBox(_dragStart, p2);
        e.Handled = true;
    }

    private void UpdateZoomRect(Point p1, Point p2)
    {
        double x = Math.Min(p1.X, p2.X);
        double y = Math.Min(p1.Y, p2.Y);
        double w = Math.Abs(p1.X - p2.X);
        double h = Math.Abs(p1.Y - p2.Y);
        // ZoomRect is aligned left and top in the host grid, so its margin is its top-left corner
        // in host coordinates.
        ZoomRect.Margin = new Thickness(x, y, 0, 0);
        ZoomRect.Width = w;
        ZoomRect.Height = h;
    }

    /// <summary>Rubber-band zoom: fit the host-space selection inside the host bounds, recentred.
    ///   box corners → zoom-layer coords via the inverse user transform
    ///   newScale     = min(hostW / boxW, hostH / boxH)
    ///   newTranslate = (hostW/2, hostH/2) - boxCentre * newScale
    /// </summary>
    private void ZoomToHostBox(Point p1, Point p2)
    {
        CancelAnimation();
        double hostW = PcbHost.Bounds.Width;
        double hostH = PcbHost.Bounds.Height;
        // Does nothing until the host has a size.
        if (hostW <= 0 || hostH <= 0) return;

        double selX1 = Math.Min(p1.X, p2.X);
        double selY1 = Math.Min(p1.Y, p2.Y);
        double selX2 = Math.Max(p1.X, p2.X);
        double selY2 = Math.Max(p1.Y, p2.Y);
        // A zero-width or zero-height box would divide by zero in the scale below.
        if (selX2 - selX1 <= 0 || selY2 - selY1 <= 0) return;

        // Host bounds → zoom-layer coords via the inverse user transform.
        double bitmapX1 = (selX1 - _userTx) / _userScale;
        // The box corners are mapped only through the inverse scale and translate, not the
        // rotation: both act after rotation, so the new view can be solved directly in rotated
        // zoom-layer space.
        double bitmapY1 = (selY1 - _userTy) / _userScale;
        double bitmapX2 = (selX2 - _userTx) / _userScale;
        double bitmapY2 = (selY2 - _userTy) / _userScale;
        double boxW = bitmapX2 - bitmapX1;
        double boxH = bitmapY2 - bitmapY1;

        // The smaller ratio keeps the whole box in view when its shape differs from the host's.
        // Example: host 800×600 at scale 1 and translate 0, box (100, 100)–(300, 200):
        // min(800/200, 600/100) = 4.
        double newScale = Math.Min(hostW / boxW, hostH / boxH);
        newScale = Math.Clamp(newScale, .1, 50.0);

        double boxCentreX = (bitmapX1 + bitmapX2) / 2.0;
        double boxCentreY = (bitmapY1 + bitmapY2) / 2.0;

        PushHistory();
        _userScale = newScale;
        // Continuing: the centre (200, 150) gives tx = 400 − 800 = −400 and ty = 300 − 600 = −300.
        _userTx = hostW / 2.0 - boxCentreX * newScale;
        _userTy = hostH / 2.0 - boxCentreY * newScale;
        ApplyUserTransform();
    }

    /// <summary>Rebuilds every marker on the overlay canvas. Marker positions are plan pixels mapped to host
    /// DIP through the fit (pxToHost + offset).</summary>
    private void RedrawMarkers()
    {
        // Everything is rebuilt from scratch on each call, and both canvases are cleared even when
        // the early return below is taken.
        MarkerCanvas.Children.Clear();
        CrosshairCanvas.Children.Clear();
        // The line references are dropped so UpdateCrosshairStroke cannot touch lines that were
        // just removed.
        _crosshairV = null;
        _crosshairH = null;
        if (_plan == null || PcbBitmapImage.Source is not Bitmap bitmap) return;

        var fit = ComputeFit();
        if (fit.ImageDipToHost <= 0) return;

        // One factor turns every plan coordinate into zoom-layer DIP: host = offset + pixel ·
        // pxToHost.
        double pxToHost = WelvalixPcbCoordSystem.RawPixelToHost(bitmap.Size.Width, bitmap.PixelSize.Width, in fit);

        // Geometry derived from the _ImagePx constants.
        double dotDia     = DotDiameter_ImagePx             * pxToHost;
        // Example with pxToHost 0.5: the dot is 7 DIP wide, the stroke 1, the selected stroke 2,
        // the label gap 5 and the left label box 20.
        double dotStroke  = DotStrokeThickness_ImagePx      * pxToHost;
        double dotSelStr  = SelectedDotStrokeThickness_ImagePx * pxToHost;
        double labelOffX  = LabelOffsetX_ImagePx            * pxToHost;
        // The vertical label offset comes from the font size rather than pxToHost, so it does not
        // follow the image scale.
        double labelOffY  = WelvalixPcbCoordSystem.HorizontalLabelTopOffsetDip(LabelFontSize);
        double leftLabelW = LeftLabelWidth_ImagePx          * pxToHost;

        WelvalixPinMarker? selectedMarker = null;
        // The markers are built once into a list because they are walked three times: for label
        // modes, for the highlight box and for drawing.
        var realMarkers = System.Linq.Enumerable.ToList(WelvalixPinMarkerBuilder.ForImage(_plan, _imageRef, _orphanedPinUids, _amendedPinUids));
        // The result maps component key to label mode; AddPinLabel uses it to override each pin's
        // own label side.
        var modes = WelvalixPinMarkerBuilder.ComputeComponentModes(realMarkers, LabelFontSize, pxToHost, LabelOffsetX_ImagePx);

        // Highlighted component backdrop, drawn before the pins so they paint over it.
        if (!string.IsNullOrEmpty(_selectedComponentKey))
        {
            // The box geometry is read from the first marker of the selected component; markers of
            // the same component are expected to carry the same box.
            WelvalixPinMarker? boxMarker = System.Linq.Enumerable.FirstOrDefault(realMarkers, m => m.ComponentKey == _selectedComponentKey);
            if (boxMarker != null)
            {
                // The highlight extends 6 image-px beyond the pads' bounding box (at least one dot wide).
                const double HighlightApron_ImagePx = 6.0;
                // Example: box at (100, 50) sized 20×4: boxW 20, boxH 14, centre (110, 52), left
                // 100, top 45; with the apron the highlight spans image pixels 94–126 by 39–65.
                double boxW = Math.Max(boxMarker.ComponentBoxWidth,  DotDiameter_ImagePx);
                double boxH = Math.Max(boxMarker.ComponentBoxHeight, DotDiameter_ImagePx);
                double cx = boxMarker.ComponentBoxLeft + boxMarker.ComponentBoxWidth  / 2.0;
                double cy = boxMarker.ComponentBoxTop  + boxMarker.ComponentBoxHeight / 2.0;
                double boxLeft = cx - boxW / 2.0;
                double boxTop  = cy - boxH / 2.0;
                double left = (boxLeft - HighlightApron_ImagePx) * pxToHost + fit.OffsetX;
                double top  = (boxTop  - HighlightApron_ImagePx) * pxToHost + fit.OffsetY;
                double w    = (boxW + 2 * HighlightApron_ImagePx) * pxToHost;
                double h    = (boxH + 2 * HighlightApron_ImagePx) * pxToHost;

                var colour = ColourForComponent(_selectedComponentKey);
                // The border is 2 image pixels, so it scales with the image like the dots.
                var boxBorderWidth = 2 * pxToHost;

                // The rectangle ignores hit testing, so a click on it still reaches the host's
                // component hit test.
                var rectangle = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = w,
                    Height = h,
                    Stroke = new SolidColorBrush(colour, 1),
                    StrokeThickness = boxBorderWidth,
                    Fill = BuildZebraBrush(colour),
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(rectangle, left);
                Canvas.SetTop(rectangle, top);
                MarkerCanvas.Children.Add(rectangle);
            }
        }

        foreach (var marker in realMarkers)
        {
            // An empty selected uid never matches, so no pin shows as selected.
            bool isSelected = !string.IsNullOrEmpty(_selectedPinUid) && marker.Uid == _selectedPinUid;
            if (isSelected) selectedMarker = marker;
            double mx = fit.OffsetX + marker.PixelX * pxToHost;
            double my = fit.OffsetY + marker.PixelY * pxToHost;

            // Blink-domain highlight: a magenta ring around every flagged pin while the blink is on.
            if (_blinkOn && _blinkPinUids.Contains(marker.Uid))
            {
                // The ring is drawn before the dot, so the dot paints over the ring's inside. It
                // is 2.4 dots wide, e.g. 16.8 DIP for a 7-DIP dot.
                const string DomainHighlightStroke = "#FF2DFF";
                double bdDia = dotDia * 2.4;
                var bdRing = new Ellipse
                {
                    Width = bdDia, Height = bdDia, Fill = null,
                    Stroke = new SolidColorBrush(Color.Parse(DomainHighlightStroke), 1),
                    StrokeThickness = dotStroke * 2.5, UseLayoutRounding = false, IsHitTestVisible = false
                };
                Canvas.SetLeft(bdRing, mx - bdDia / 2.0);
                Canvas.SetTop(bdRing, my - bdDia / 2.0);
                MarkerCanvas.Children.Add(bdRing);
            }

            // A COMMON lead renders as a white-bordered black diamond.
            if (marker.IsCommon)
            {
                // A COMMON lead gets only the diamond: no dot, badge or label.
                AddCommonDiamond(mx, my, dotDia, isSelected, marker.Uid);
                continue;
            }

            // The marker's colour string from the builder becomes the fill for both the dot and
            // its label.
            var fill = new SolidColorBrush(Color.Parse(marker.ColourHex), 1);

            Shape shape;
            // Pin one is drawn as a square and every other pin as a circle; both carry the same
            // stroke rules and uid tag.
            if (!marker.IsPinOne)
            {
                // Standard pin — circle.
                var circle = new Ellipse
                {
                    Width = dotDia,
                    Height = dotDia,
                    Fill = fill,
                    Stroke = isSelected ? Brushes.White : Brushes.Black,
                    StrokeThickness = isSelected ? dotSelStr : dotStroke,
                    UseLayoutRounding = false,
                    Tag = marker.Uid
                };
                shape = circle;
            }
            else
            {
                // Pin one — square.
                var square = new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = dotDia,
                    Height = dotDia,
                    Fill = fill,
                    Stroke = isSelected ? Brushes.White : Brushes.Black,
                    StrokeThickness = isSelected ? dotSelStr : dotStroke,
                    UseLayoutRounding = false,
                    Tag = marker.Uid
                };
                shape = square;
            }

            {
                // The handler closes over this pin's uid. In move-pin mode it starts a drag and
                // captures the pointer to PcbHost so move and release reach the host handlers;
                // otherwise it raises PinClicked.
                var clicked = marker.Uid;
                shape.PointerPressed += (_, pe) =>
                {
                    // Markers with an empty uid swallow the press so it does nothing at all.
                    if (string.IsNullOrEmpty(clicked)) { pe.Handled = true; return; }
                    if (_movePinMode)
                    {
                        _dragPinUid = clicked;
                        pe.Pointer.Capture(PcbHost);
                    }
                    else
                    {
                        PinClicked?.Invoke(clicked);
                    }
                    // Marking every press handled keeps the host's press handler from also
                    // selecting a component, deselecting or starting a pan.
                    pe.Handled = true;
                };
            }

            // Shapes are positioned by their top-left corner, so half the diameter is subtracted
            // to centre them on the pin.
            Canvas.SetLeft(shape, mx - dotDia / 2.0);
            Canvas.SetTop(shape, my - dotDia / 2.0);
            MarkerCanvas.Children.Add(shape);

            // Badge ring around the dot.
            if (marker.Badge != WelvalixPinBadge.None)
            {
                // The badge ring is 1.6 dots wide and drawn after the dot; its stroke colour
                // depends on whether the badge is Orphaned or another kind.
                double badgeDia2 = dotDia * 1.6;
                var badge = new Ellipse
                {
                    Width = badgeDia2, Height = badgeDia2, Fill = null,
                    Stroke = new SolidColorBrush(Color.Parse(marker.Badge == WelvalixPinBadge.Orphaned ? "#FF8800" : "#00CCFF"), 1),
                    StrokeThickness = dotStroke * 1.5, UseLayoutRounding = false, IsHitTestVisible = false
                };
                Canvas.SetLeft(badge, mx - badgeDia2 / 2.0);
                Canvas.SetTop(badge, my - badgeDia2 / 2.0);
                MarkerCanvas.Children.Add(badge);
            }

            if (!string.IsNullOrEmpty(marker.Label))
            {
                // Components missing from the mode map keep the natural side (Inside).
                var labelMode = modes.TryGetValue(marker.ComponentKey, out var lm) ? lm : WelvalixLabelMode.Inside;
                AddPinLabel(marker, mx, my, fill, dotDia, labelOffX, labelOffY, leftLabelW, pxToHost, labelMode);
            }
        }

        // Selected pin crosshair (toolbar toggle; on by default).
        if (CrosshairVisible && selectedMarker != null)
        {
            // The crosshair lies on its own canvas, so pin transparency does not fade it.
            double mx = fit.OffsetX + selectedMarker.PixelX * pxToHost;
            double my = fit.OffsetY + selectedMarker.PixelY * pxToHost;
            DrawCrosshair(mx, my);
        }
    }

    /// <summary>Pin label. Left/right labels read horizontally (upright against the board rotation): left
    /// labels are right-aligned in a fixed-width box ending labelOffX before the dot, right labels start
    /// labelOffX past it. Other sides place a rotated label above or below the dot.</summary>
    private void AddPinLabel(WelvalixPinMarker marker, double mx, double my, IBrush fill, double dotDia, double labelOffX, double labelOffY, double leftLabelW, double pxToHost, WelvalixLabelMode componentMode)
    {
        // The component mode can override the side each pin asked for.
        var side = WelvalixPinMarkerBuilder.ApplyMode(marker.LabelSide, componentMode);
        bool isLeftRight = side is WelvalixPinLabelSide.RightOfDot or WelvalixPinLabelSide.LeftOfDot;
        bool left = side == WelvalixPinLabelSide.LeftOfDot, above = side == WelvalixPinLabelSide.AboveDot;
        if (isLeftRight)
        {
            // Side labels use a label angle of 0, so only the board-rotation compensation from
            // UprightLabelAngle applies.
            double uprightAngle = WelvalixPcbCoordSystem.UprightLabelAngle(0, _rotationDegrees);
            var horizontal = new TextBlock
            {
                Text = marker.Label, FontSize = LabelFontSize, FontWeight = FontWeight.Bold,
                Foreground = fill
            };
            horizontal.TextAlignment = left ? TextAlignment.Right : TextAlignment.Left;
            // Left labels get a fixed-width box so right alignment works; right labels are sized
            // to their text.
            horizontal.Width = left ? leftLabelW : double.NaN;
            // No transform is created when the compensating angle is 0.
            horizontal.RenderTransform = uprightAngle == 0 ? null : new RotateTransform(uprightAngle);
            // Left labels end labelOffX before the dot centre, e.g. 10 px before it, which with a
            // 14-px dot is 3 px beyond its edge; right labels start the same distance past the
            // centre.
            double labelLeft = left ? mx - labelOffX - leftLabelW : mx + labelOffX;
            Canvas.SetLeft(horizontal, labelLeft);
            Canvas.SetTop(horizontal, my + labelOffY);
            MarkerCanvas.Children.Add(horizontal);
            return;
        }

        // Above and below labels take the label rotation mode as well as the board-rotation
        // compensation.
        double uprightAngle2 = WelvalixPcbCoordSystem.UprightLabelAngle((int)_labelRotationMode, _rotationDegrees);
        var rotated = new TextBlock
        {
            Text = marker.Label, FontSize = LabelFontSize, FontWeight = FontWeight.Bold,
            Foreground = fill, TextAlignment = TextAlignment.Center
        };
        // TextBlock transforms rotate about the element centre by default, so the text turns in
        // place around the point set below.
        rotated.RenderTransform = new RotateTransform(uprightAngle2);
        // Estimated text extent: width ≈ 0.6 em per character, line height ≈ 1.2 em.
        double textW = marker.Label.Length * LabelFontSize * 0.6;
        // Example: label "12" at size 9: textW = 2·9·0.6 = 10.8 and lineH = 10.8.
        double lineH = LabelFontSize * 1.2;
        // The text's centre sits half its estimated length plus the gap from the dot, because
        // after a quarter turn its length runs vertically. With labelOffX 5, a label above is
        // offset −10.4.
        double offsetY = above ? -(labelOffX + textW / 2.0) : labelOffX + textW / 2.0;
        double labelX = mx - textW / 2.0;
        // Continuing: labelX = mx − 5.4 and labelY = my − 10.4 − 5.4 = my − 15.8.
        double labelY = my + offsetY - lineH / 2.0;
        Canvas.SetLeft(rotated, labelX);
        Canvas.SetTop(rotated, labelY);
        MarkerCanvas.Children.Add(rotated);
    }

    /// <summary>A COMMON test lead as a white-bordered black diamond (45°-rotated square centred on the pin),
    /// with a hollow white inner ring.</summary>
    private void AddCommonDiamond(double mx, double my, double dotDia, bool isSelected, string uid)
    {
        // WelvalixCommonMarker.DiamondSize scales the diamond from the dot diameter.
        var side = WelvalixCommonMarker.DiamondSize(dotDia);
        // Turning the square 45° about its own centre makes the diamond while keeping its layout
        // box centred on the pin. The selection stroke is a fixed 2 DIP, not scaled by pxToHost.
        var diamond = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = side, Height = side,
            Fill = Brushes.Black,
            Stroke = isSelected ? Brushes.White : null,
            StrokeThickness = isSelected ? 2 : 0,
            UseLayoutRounding = false,
            RenderTransform = new RotateTransform(45),
            RenderTransformOrigin = RelativePoint.Center,
            Tag = uid
        };
        // The press handling is the same as for pins: start a move-pin drag or raise PinClicked,
        // and always mark the press handled.
        string? clicked = uid;
        diamond.PointerPressed += (_, pe) =>
        {
            if (string.IsNullOrEmpty(clicked)) { pe.Handled = true; return; }
            if (_movePinMode) { _dragPinUid = clicked; pe.Pointer.Capture(PcbHost); }
            else PinClicked?.Invoke(clicked);
            pe.Handled = true;
        };
        Canvas.SetLeft(diamond, mx - side / 2.0);
        Canvas.SetTop(diamond, my - side / 2.0);
        MarkerCanvas.Children.Add(diamond);

        // Hollow white inner ring, drawn after the diamond and hit-test-invisible so it never steals the click.
        double ringSide = side * 0.58;
        // Example: side 20 gives a ring 11.6 wide with a stroke of max(2, 2.4) = 2.4, or 3.6 when
        // selected.
        var ring = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = ringSide, Height = ringSide,
            Fill = null, Stroke = Brushes.White,
            StrokeThickness = Math.Max(2, side * (isSelected ? 0.18 : 0.12)),
            UseLayoutRounding = false, IsHitTestVisible = false,
            RenderTransform = new RotateTransform(45),
            RenderTransformOrigin = RelativePoint.Center
        };
        Canvas.SetLeft(ring, mx - ringSide / 2.0);
        Canvas.SetTop(ring, my - ringSide / 2.0);
        MarkerCanvas.Children.Add(ring);
    }

    /// <summary>Full-height vertical and full-width horizontal white lines through the selected pin.</summary>
    private void DrawCrosshair(double x, double y)
    {
        // The lines run from 0 to the host size in zoom-layer coordinates, so they zoom and pan
        // with the board along with the markers.
        double hostW = PcbHost.Bounds.Width;
        double hostH = PcbHost.Bounds.Height;
        var brush = Brushes.White;
        // The thickness is computed from the current user scale; UpdateCrosshairStroke keeps it in
        // step with later zoom changes.
        double thickness = WelvalixCrosshairStroke.ForScale(CrosshairThickness, _userScale);
        var vertical = new Line
        {
            StartPoint = new Point(x, 0), EndPoint = new Point(x, hostH),
            Stroke = brush, StrokeThickness = thickness
        };
        var horizontal = new Line
        {
            StartPoint = new Point(0, y), EndPoint = new Point(hostW, y),
            Stroke = brush, StrokeThickness = thickness
        };
        CrosshairCanvas.Children.Add(vertical);
        CrosshairCanvas.Children.Add(horizontal);
        // These references are what UpdateCrosshairStroke adjusts until the next redraw clears
        // them.
        _crosshairV = vertical;
        _crosshairH = horizontal;
    }

    /// <summary>Re-derives the crosshair stroke for the current zoom.</summary>
    private void UpdateCrosshairStroke()
    {
        // When no crosshair is drawn, for example with it toggled off or no pin selected, nothing
        // is done.
        if (_crosshairV == null && _crosshairH == null) return;
        double thickness = WelvalixCrosshairStroke.ForScale(CrosshairThickness, _userScale);
        if (_crosshairV != null) _crosshairV.StrokeThickness = thickness;
        if (_crosshairH != null) _crosshairH.StrokeThickness = thickness;
    }

    /// <summary>
    /// Image paths are resolved relative to the plan's source path by WelvalixPcbImagePath; null makes
    /// SetImage show the not-found placeholder.
    /// </summary>
    private static string? ResolveImagePath(string relativePath, string planSourcePath)
        => WelvalixPcbImagePath.Resolve(relativePath, planSourcePath);

    // ---- Motion/animation foundation ----

    // The latest pending animation gets cancelled by the next.
    private CancellationTokenSource? _animateCts;
    /// <summary>
    /// Both sets are passed to WelvalixPinMarkerBuilder.ForImage for drawing only; the hit test and
    /// centring build markers without them.
    /// </summary>
    private IReadOnlyCollection<string>? _orphanedPinUids;
    private IReadOnlyCollection<string>? _amendedPinUids;
    /// <summary>
    /// Created on the first amend arm and reused after that; SetAmendArmed with an empty label
    /// stops it.
    /// </summary>
    private DispatcherTimer? _amendFlashTimer;
    /// <summary>
    /// Non-null exactly while the wizard overlay is subscribed to the shared placement pulse.
    /// </summary>
    private Action<double>? _wizardPulseHandler;  // wizard overlay border pulse

    /// <summary>
    /// Non-null only while a shutter flash is fading; the last tick clears it.
    /// </summary>
    private DispatcherTimer? _shutterTimer;
}
