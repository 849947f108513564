/*
 * Turns each session measurement into a smoothed R/C/L estimate and a component-kind headline.
 * Each frame's V-I arrays may also be held for comparison. The path is: session event, then
 * estimator, then averager, then Apply. After that, either auto-freeze or the latch controller
 * decides whether the frame's arrays are cloned into the shared hold store for this instrument.
 * The latch stage is published to WelvalixLatchStore and the auto-freeze flag to WelvalixAutoFreezeStore.
 * Toggle requests come back through those stores' events and are handled on the UI thread.
 * Detaching resets all of this state.
 */
namespace WELVALIX.App.Views.Welvalix;

using WELVALIX.App.Welvalix;
using WELVALIX.App.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Core.Settings;
using WELVALIX.Core.UI;
using WELVALIX.Instrument.Models;
using WELVALIX.Instrument.Reference;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Basic-mode right panel: probe a single known component and get an
/// ESTIMATED value (indicative only) plus its signature.
///
/// Every measurement refreshes the estimate through the reading averager.
/// With auto-freeze on, each Stable frame becomes the held test pair.
/// Otherwise the latch controller decides: an auto capture holds the
/// reference curve and blinks; a manual capture holds the test pair and,
/// when enabled in the settings, saves a comparison snapshot.
/// </summary>
public sealed class WelvalixBasicReadoutView : UserControl, ILayoutToggleHost
{
    private static readonly IBrush Bright = PillPalette.Brush("WelvalixWhite");
    private static readonly IBrush Dim    = PillPalette.Brush("WelvalixLabelGrey");

    private readonly string _instrumentId;
    private readonly WelvalixSession _session;
    private bool _subscribed;
    /// <summary>
    /// Starts from the shared layout store, and ToggleLayout writes it back.
    /// </summary>
    private bool _columns;
    /// <summary>
    /// Re-read from the settings file each time a hold latches, so edits take effect at the next
    /// hold.
    /// </summary>
    private bool _saveCompareSnapshots = true;
    /// <summary>
    /// Mirrored into WelvalixAutoFreezeStore on every change, so other controls can show it.
    /// </summary>
    private bool _autoFreeze;
    private readonly WelvalixLatchController _latch = new(10);
    private readonly WelvalixReadingAverager _avg = new(1.0);

    private readonly TextBlock _kind;
    private readonly IncDecControl[] _ctl;
    private readonly Border _layoutHost;

    public WelvalixBasicReadoutView(string instrumentId, WelvalixSession session)
    {
        _instrumentId = instrumentId;
        _session = session;
        Background = PillPalette.Brush("colourPanelBg");
        _columns = WelvalixComponentLayoutStore.Instance.Columns;

        _kind = Headline();
        _ctl = [Tile("R"), Tile("C"), Tile("L")];

        _layoutHost = new Border();
        ApplyLayout();

        var body = new StackPanel { Margin = new Thickness(8, 6, 8, 6) };
        body.Children.Add(_kind);
        body.Children.Add(_layoutHost);
        body.Children.Add(new TextBlock
        {
            Text = "Indicative only. R/C/L estimated from V-I loop.",
            FontSize = 9, FontFamily = new FontFamily("Consolas"), Foreground = Dim,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
        });
        Content = body;

        // Publishes the initial latch stage before the control is ever attached.
        RefreshLatch();

        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Detached();
    }

    public void ToggleLayout()
    {
        _columns = !_columns;
        WelvalixComponentLayoutStore.Instance.SetColumns(_columns);
        ApplyLayout();
        LayoutChanged?.Invoke();
    }

    public bool IsColumns => _columns;
    public event Action? LayoutChanged;

    /// <summary>
    /// Re-arranges the same three tile controls, so the values they show survive a layout switch.
    /// </summary>
    private void ApplyLayout() =>
        _layoutHost.Child = SectionLayout.Arrange(_ctl, _columns, PillPalette.Brush("colourBannerGeneric"));

    private static TextBlock Headline() => new()
    {
        FontSize = 20, FontWeight = FontWeight.Bold, FontFamily = new FontFamily("Consolas"),
        Foreground = PillPalette.Brush("WelvalixLabelGrey"),
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 4),
        Text = "PROBE A COMPONENT",
    };

    /// <summary>Read-only engineering-notation readout (Basic's values aren't settings).</summary>
    private static IncDecControl Tile(string label) => new()
    {
        Label = label, Value = "-", ShowSteppers = false,
    };

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        _session.MeasurementReceived += OnMeasurement;
        WelvalixLatchStore.Instance.ToggleRequested += OnToggleRequested;
        WelvalixAutoFreezeStore.Instance.ToggleRequested += OnAutoFreezeToggle;
        // Republishes the stage, because Detached may have reset the latch.
        RefreshLatch();
    }
    private void Detached()
    {
        if (_subscribed)
        {
            _session.MeasurementReceived -= OnMeasurement;
            WelvalixLatchStore.Instance.ToggleRequested -= OnToggleRequested;
            WelvalixAutoFreezeStore.Instance.ToggleRequested -= OnAutoFreezeToggle;
            _subscribed = false;
        }
        // Detaching discards the averaging history, the latch state, auto-freeze and both held
        // captures, so reattaching starts from nothing.
        _avg.Reset();
        _latch.Reset();
        _autoFreeze = false;
        WelvalixAutoFreezeStore.Instance.SetActive(_instrumentId, false);
        WelvalixBasicHoldStore.Instance.Clear(_instrumentId);
        RefreshLatch();
    }

    /// <summary>Latch toggle. A manual hold is always allowed, and any
    /// active auto-freeze is released when it latches.</summary>
    private void OnToggleRequested(string id)
    {
        // Requests for other instruments are ignored; ids compare case-insensitively.
        if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(DoToggle);
    }

    private void DoToggle()
    {
        _latch.Toggle();
        if (_latch.Latched)
        {
            _saveCompareSnapshots = LoadSaveCompareSnapshots();
            // A manual hold and auto-freeze never run together; latching switches auto-freeze off
            // and drops its frozen trace, so it is not shown as the compared DUT.
            if (_autoFreeze)
            {
                _autoFreeze = false;
                WelvalixBasicHoldStore.Instance.Clear(_instrumentId);
                WelvalixAutoFreezeStore.Instance.SetActive(_instrumentId, false);
            }
        }
        else
        {
            // Unlatching drops both held pairs.
            WelvalixBasicHoldStore.Instance.Clear(_instrumentId);
        }
        RefreshLatch();
    }

    /// <summary>Auto-freeze toggle. Turning it on while latched resets the latch.</summary>
    private void OnAutoFreezeToggle(string id)
    {
        if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(DoAutoFreezeToggle);
    }

    private void DoAutoFreezeToggle()
    {
        _autoFreeze = !_autoFreeze;
        // Turning auto-freeze on while latched abandons the hold.
        if (_autoFreeze && _latch.Latched)
        {
            _latch.Reset();
            RefreshLatch();
        }
        // The hold is cleared in either direction, so no capture from the previous mode stays on
        // screen.
        WelvalixBasicHoldStore.Instance.Clear(_instrumentId);
        WelvalixAutoFreezeStore.Instance.SetActive(_instrumentId, _autoFreeze);
    }

    private static bool LoadSaveCompareSnapshots()
    {
        try
        {
            // Searches for the install root starting from the application directory. A missing
            // file or any exception falls back to the default SystemSettings value.
            var root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            if (root is not null)
            {
                var path = Path.Combine(root, "settings", "system_settings.json");
                if (File.Exists(path))
                    return SystemSettings.Load(path).Welvalix.SaveCompareSnapshots;
            }
        }
        catch { }
        return new SystemSettings().Welvalix.SaveCompareSnapshots;
    }

    private void OnMeasurement(SignatureCapture cap)
    {
        // Frequency is truncated to an int for both the estimator and the averager.
        var estimate = WelvalixComponentEstimator.Estimate(cap.Voltages, cap.Currents, (int)cap.Frequency);
        // Ticks are converted to seconds, so the averager gets a continuous time base.
        var timeSeconds = cap.Timestamp.Ticks / (double)TimeSpan.TicksPerSecond;
        // The tiles update on every frame, whatever the latch or freeze state.
        Apply(_avg.Add(estimate, (int)cap.Frequency, timeSeconds));

        if (_autoFreeze)
        {
            // Auto-freeze: every Stable frame becomes the held test pair.
            if (cap.Activity == "Stable")
            {
                WelvalixBasicHoldStore.Instance.SetTest(
                    _instrumentId,
                    (double[])cap.Voltages.Clone(),
                    (double[])cap.Currents.Clone());
            }
            // While auto-freeze is on, the latch controller never sees frames.
            return;
        }

        // The controller decides from this frame's stability and the running stable count. Results
        // other than the two cases below do nothing.
        switch (_latch.OnFrame(cap.Activity == "Stable", cap.StableCount))
        {
            case WelvalixLatchCapture.Golden:
                // Cloning gives the store arrays independent of the capture object.
                WelvalixBasicHoldStore.Instance.SetReference(
                    _instrumentId,
                    (double[])cap.Voltages.Clone(), (double[])cap.Currents.Clone());
                WelvalixBasicHoldStore.Instance.RequestBlink(_instrumentId);
                RefreshLatch();
                break;

            case WelvalixLatchCapture.Dut:
                var v = (double[])cap.Voltages.Clone();
                var i = (double[])cap.Currents.Clone();
                WelvalixBasicHoldStore.Instance.SetTest(_instrumentId, v, i);
                // A manual hold capture is a committed comparison, so render the
                // held reference vs this test capture to a PNG. The held reference
                // is re-read AFTER SetTest so it matches what the view shows.
                var held = WelvalixBasicHoldStore.Instance.Get(_instrumentId);
                // TestVoltage is truncated to an int before dividing by 1000, so 5000 becomes 5.0.
                var tvHold = (int)cap.TestVoltage / 1000d;
                // Uses the flag as read when the hold latched.
                if (_saveCompareSnapshots)
                {
                    var png = WelvalixCompareSnapshot.RenderPng(
                        held.RefV, held.RefI, v, i, tvHold,
                        (int)cap.Resistance, (int)cap.Frequency);
                    // A null image means nothing is saved. The file is stamped with the current
                    // UTC time.
                    if (png is not null) WelvalixCompareLog.Save(png, DateTime.UtcNow);
                }
                break;
        }
    }

    private void Apply(WelvalixComponentEstimate e)
    {
        // Open blanks all three tiles. Short shows only R. Other kinds show R, and show C or L
        // only when the estimate supplies a value; a null value shows "-".
        switch (e.Dominant)
        {
            case WelvalixComponentKind.Open:
                _kind.Text = "OPEN CIRCUIT"; _kind.Foreground = Dim;
                _ctl[0].Value = "-"; _ctl[1].Value = "-"; _ctl[2].Value = "-";
                break;
            case WelvalixComponentKind.Short:
                _kind.Text = "SHORT"; _kind.Foreground = Bright;
                _ctl[0].Value = Eng(e.ResistanceOhms, "Ω"); _ctl[1].Value = "-"; _ctl[2].Value = "-";
                break;
            default:
                _kind.Text = e.Dominant switch
                {
                    WelvalixComponentKind.Capacitive => "CAPACITOR",
                    WelvalixComponentKind.Inductive  => "INDUCTOR",
                    _                           => "RESISTOR",
                };
                _kind.Foreground = Bright;
                _ctl[0].Value = Eng(e.ResistanceOhms, "Ω");
                _ctl[1].Value = e.CapacitanceFarads is { } c ? Eng(c, "F") : "-";
                _ctl[2].Value = e.InductanceHenries is { } l ? Eng(l, "H") : "-";
                break;
        }
    }

    private void RefreshLatch() => WelvalixLatchStore.Instance.SetStage(_instrumentId, _latch.Stage);

    /// <summary>Format with an SI prefix (p n µ m k M G) to 3 significant figures.</summary>
    internal static string Eng(double value, string unit)
    {
        // Infinity and NaN show "-".
        if (double.IsInfinity(value) || double.IsNaN(value)) return "-";
        if (value == 0) return "0 " + unit;
        string[] prefixes = { "p", "n", "µ", "m", "", "k", "M", "G" };
        // Picks the prefix group from the decimal exponent. For example, 4.7e-6 gives log10 -5.33,
        // which divided by 3 is -1.78, and the floor is -2. Scaling by 10^-6 gives 4.7, and index
        // -2+4 gives "µ", so the result is "4.70 µF".
        int exp = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3);
        // Values outside p..G keep the end prefix. For example, 5e12 clamps to 3 and prints "5000
        // G".
        exp = Math.Clamp(exp, -4, 3);
        double scaled = value / Math.Pow(10, 3 * exp);
        // The decimals shrink as the scaled value grows, keeping three significant figures: 4.7
        // gives "4.70", 47 gives "47.0" and 470 gives "470".
        string fmt = scaled < 10 ? "0.00" : scaled < 100 ? "0.0" : "0";
        return scaled.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture) + " " + prefixes[exp + 4] + unit;
    }
}
