/*
 * Binds the voltage, resistance and frequency panel to one instrument's session. Button events on
 * the inner view become session commands, and config replies and measurement frames flow back to
 * refresh the shown values and drive two auto-tuning controllers. Subscriptions to the session and
 * to the mode, latch and gain-preference stores are made on attach and removed on detach, so a
 * detached panel holds no handlers. ApplyAutoCoexist must run after any change to either engaged
 * flag, because the voltage controller's range-up and coexist settings depend on both.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WELVALIX.App.Welvalix;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// The WELVALIX signature-generator pill: V / R / F with step and limit buttons, all wired
/// through <see cref="WelvalixSession"/>, plus the auto-frequency, auto-voltage and comet toggles.
///
/// Attached to <see cref="WelvalixSession"/> for the lifetime of its visual tree. Its controls
/// are disabled (and the auto loops suspended) when the workspace mode doesn't allow
/// signal controls or the instrument is locked. The underlying
/// <see cref="WelvalixSignatureGeneratorView"/> carries the strip/stack layout toggle.
/// </summary>
public class WelvalixSignatureGenPill : UserControl, WELVALIX.App.Controls.ILayoutToggleHost
{
    readonly string _instrumentId;
    readonly WELVALIX.App.Welvalix.WelvalixSession _session;
    readonly WelvalixSignatureGeneratorView _inner;
    readonly System.Action<bool>? _onLayoutChanged;
    /// <summary>
    /// Guards Subscribe and Unsubscribe so repeated attach or detach events never add handlers
    /// twice or remove ones that are absent.
    /// </summary>
    bool _subscribed;

    readonly WELVALIX.Instrument.Protocol.WelvalixAutoFrequencyController _autoController;
    bool _autoEngaged;
    readonly WELVALIX.Instrument.Protocol.WelvalixAutoVoltageController _autoVoltageController;
    bool _autoVoltageEngaged;
    // False until the first attach applies the loop-on default.
    bool _autoDefaultApplied;
    /// <summary>
    /// Handler delegates are kept in fields so Unsubscribe can remove the exact instances it added;
    /// a new lambda would not match and would leave the old handler attached.
    /// </summary>
    System.Action<string>? _onModeChanged;
    System.Action<string>? _onLatchStage;
    System.Action? _onGainChanged;

    public void ToggleLayout()
    {
        _inner.ToggleLayout();
        _onLayoutChanged?.Invoke(_inner.Columns);   // persist the (new) current state
        LayoutChanged?.Invoke();
    }

    // Set the current state directly — re-publishing the same layout is a no-op.
    public void SetColumns(bool columns)
    {
        if (_inner.Columns == columns) return;
        _inner.SetColumns(columns);
        LayoutChanged?.Invoke();
    }

    public bool IsColumns => _inner.Columns;
    public event Action? LayoutChanged;

    /// <summary>
    /// savedColumns seeds the layout, and onLayoutChanged is called only from ToggleLayout, never
    /// from SetColumns or construction.
    /// </summary>
    public WelvalixSignatureGenPill(string instrumentId, WELVALIX.App.Welvalix.WelvalixSession session,
        bool savedColumns = false, System.Action<bool>? onLayoutChanged = null)
    {
        _instrumentId = instrumentId;
        _session = session;
        _onLayoutChanged = onLayoutChanged;

        _inner = new WelvalixSignatureGeneratorView();
        // Going straight to the inner view here means neither _onLayoutChanged nor LayoutChanged
        // fires while the saved layout is restored.
        _inner.SetColumns(savedColumns);
        Content = _inner;

        // The step and limit buttons only send commands; the shown V, R and F change when the
        // session's config reply arrives in OnConfigReply.
        _inner.VoltageIncremented    += () => _session.IncrementVoltage();
        _inner.VoltageDecremented    += () => _session.DecrementVoltage();
        _inner.ResistanceIncremented += () => _session.IncrementResistance();
        _inner.ResistanceDecremented += () => _session.DecrementResistance();
        _inner.FrequencyIncremented  += () => _session.IncrementFrequency();
        _inner.FrequencyDecremented  += () => _session.DecrementFrequency();
        _inner.LimitToggled          += () => _session.ToggleLimitMode();

        // Auto-frequency: the gain comes from the persisted pref.
        _autoController = new WELVALIX.Instrument.Protocol.WelvalixAutoFrequencyController(
            f => _session.SetFrequency((int)f), 5,
            WELVALIX.App.Views.Welvalix.WelvalixAutoFreqPrefStore.Instance.GainFraction);

        // Auto-voltage: commands the test voltage (millivolts → volts).
        _autoVoltageController = new WELVALIX.Instrument.Protocol.WelvalixAutoVoltageController(
            v => _session.SetVoltage((int)v / 1000.0), 5, 15);

        // Each toggle flips the local flag and pushes it to the controller. For frequency it also
        // records the flag for this instrument in the engaged store. The coexist settings are
        // recomputed before the indicator is updated.
        _inner.AutoToggled += () =>
        {
            _autoEngaged = !_autoEngaged;
            _autoController.SetEngaged(_autoEngaged);
            WELVALIX.App.Views.Welvalix.WelvalixAutoFreqEngagedStore.Instance.Set(_instrumentId, _autoEngaged);
            ApplyAutoCoexist();  // auto-frequency locks the voltage range up — recompute
            _inner.SetAutoActive(_autoEngaged);
        };

        _inner.AutoVoltageToggled += () =>
        {
            _autoVoltageEngaged = !_autoVoltageEngaged;
            _autoVoltageController.SetEngaged(_autoVoltageEngaged);
            ApplyAutoCoexist();
            _inner.SetAutoVoltageActive(_autoVoltageEngaged);
        };

        _inner.CometToggled += () =>
        {
            // Comet state lives only in the preference store, so after toggling, the indicator is
            // read back from the store rather than from a local flag.
            WELVALIX.App.Views.Welvalix.WelvalixCometPrefStore.Instance.Toggle();
            _inner.SetCometActive(WELVALIX.App.Views.Welvalix.WelvalixCometPrefStore.Instance.Enabled);
        };

        // Subscribe comes first so mode and latch changes are heard. The one-time default then
        // engages auto-frequency, and ApplyMode sets suspension and indicators with that default
        // already in place.
        AttachedToVisualTree += (_, _) => { Subscribe(); ApplyAutoDefaultOnce(); ApplyMode(); };
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    // On the first attach, auto-frequency starts engaged.
    void ApplyAutoDefaultOnce()
    {
        // The flag survives detach and reattach, so moving the panel to another visual tree never
        // re-engages a loop the operator turned off.
        if (_autoDefaultApplied) return;
        _autoDefaultApplied = true;
        _autoEngaged = true;
        _autoController.SetEngaged(true);
        WELVALIX.App.Views.Welvalix.WelvalixAutoFreqEngagedStore.Instance.Set(_instrumentId, true);
        ApplyAutoCoexist();
    }

    // While frequency auto-tunes, the voltage controller may not range up.
    void ApplyAutoCoexist()
    {
        // Coexist = both engaged.
        bool coexist = _autoEngaged && _autoVoltageEngaged;
        // With only auto-frequency on, range-up is off and coexist is false. With both on,
        // range-up is off and coexist is true. With only auto-voltage on, range-up is on and
        // coexist is false.
        _autoVoltageController.SetRangeUpEnabled(!_autoEngaged);
        _autoVoltageController.SetCoexist(coexist);
    }

    void ApplyMode()
    {
        var mode = WELVALIX.App.Views.Welvalix.WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
        bool enabled = WELVALIX.App.Views.Welvalix.WelvalixRibbonPolicy.SignalControlsEnabled(mode);
        bool locked = WELVALIX.App.Views.Welvalix.WelvalixLatchStore.Instance.IsLocked(_instrumentId);
        // A lock suspends both auto loops and disables the knobs; the frequency loop is also
        // suspended while the mode's runner owns it.
        _autoController.Suspend(WELVALIX.App.Views.Welvalix.WelvalixRibbonPolicy.AutoFrequencyRunnerOwned(mode) || locked);
        // The voltage loop is suspended whenever the mode disallows signal controls, while the
        // frequency loop depends on runner ownership instead.
        _autoVoltageController.Suspend((!enabled) || locked);
        _inner.SetControlsEnabled(enabled && !locked);
        // Indicators show the loops as engaged and effective. A lock darkens them without clearing
        // _autoEngaged or _autoVoltageEngaged, so clearing the lock lights them again.
        _inner.SetAutoActive(enabled && !locked && _autoEngaged);
        _inner.SetAutoVoltageActive(enabled && !locked && _autoVoltageEngaged);
        _inner.SetCometActive(WELVALIX.App.Views.Welvalix.WelvalixCometPrefStore.Instance.Enabled);
    }

    void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        _session.ConfigReplyReceived += OnConfigReply;
        _session.MeasurementReceived += OnMeasurementFrame;
        _onModeChanged = id =>
        {
            // Store events can name any instrument. Ids are compared case-insensitively, and only
            // this panel's id leads to ApplyMode, which is posted to the UI thread.
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(ApplyMode);
        };
        WELVALIX.App.Views.Welvalix.WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
        _onLatchStage = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(ApplyMode);   // lock arm/clear kills/restores these knobs
        };
        WELVALIX.App.Views.Welvalix.WelvalixLatchStore.Instance.StageChanged += _onLatchStage;

        // Live gain: apply the pref now and again on every change.
        _autoController.SetGain(WELVALIX.App.Views.Welvalix.WelvalixAutoFreqPrefStore.Instance.GainFraction);
        // The gain is re-read from the store when the posted action runs, not when the event
        // fires.
        _onGainChanged = () => Dispatcher.UIThread.Post(
            () => _autoController.SetGain(WELVALIX.App.Views.Welvalix.WelvalixAutoFreqPrefStore.Instance.GainFraction));
        WELVALIX.App.Views.Welvalix.WelvalixAutoFreqPrefStore.Instance.Changed += _onGainChanged;
    }

    void Unsubscribe()
    {
        if (!_subscribed) return;
        // Removes everything Subscribe added. The delegate fields are nulled so the next Subscribe
        // builds and registers fresh ones.
        _session.ConfigReplyReceived -= OnConfigReply;
        _session.MeasurementReceived -= OnMeasurementFrame;
        if (_onModeChanged != null) { WELVALIX.App.Views.Welvalix.WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged; _onModeChanged = null; }
        if (_onLatchStage != null) { WELVALIX.App.Views.Welvalix.WelvalixLatchStore.Instance.StageChanged -= _onLatchStage; _onLatchStage = null; }
        if (_onGainChanged != null) { WELVALIX.App.Views.Welvalix.WelvalixAutoFreqPrefStore.Instance.Changed -= _onGainChanged; _onGainChanged = null; }
        _subscribed = false;
    }

    // Each frame feeds the frequency controller first; the voltage controller is told
    // whether the frequency loop has settled before it sees the same frame. While the calibration
    // window holds the device in capture mode the loops see no frames, so they never resend the
    // operating point over its DC output.
    void OnMeasurementFrame(WELVALIX.Instrument.Models.SignatureCapture cap)
    {
        if (_session.IsCalCaptureMode) return;
        _autoController.OnMeasurement(cap);
        // IsSettled is read after the frequency controller has consumed this frame, so the voltage
        // controller sees a settled state that already includes it.
        _autoVoltageController.SetFrequencyEyeFound(_autoController.IsSettled);
        _autoVoltageController.OnMeasurement(cap);
    }

    // When the operator's own commands are echoed back, snap the controls to the echoed
    // values so the panel's display never goes stale.
    void OnConfigReply(WELVALIX.Instrument.Manager.WelvalixConfigReply reply)
    {
        // Every reply overwrites all three shown values and the limit indicator, including values
        // the auto loops commanded through SetFrequency or SetVoltage.
        _inner.VoltageCtl.Value    = WELVALIX.App.Views.Welvalix.WelvalixSignatureFormat.Voltage(reply.TestVoltageMv);
        _inner.ResistanceCtl.Value = WELVALIX.App.Views.Welvalix.WelvalixSignatureFormat.Resistance(reply.ResistanceOhms);
        _inner.FrequencyCtl.Value  = WELVALIX.App.Views.Welvalix.WelvalixSignatureFormat.Frequency(reply.FrequencyHz);
        _inner.SetLimitActive(reply.LimitActive);

        // Keep the voltage controller's home + ceiling in step with the echoed config.
        // Limit mode caps it at 5 V, otherwise 10 V.
        _autoVoltageController.SetHomeVoltage(
            WELVALIX.Instrument.Manager.WelvalixParamStepper.NearestVoltage(reply.TestVoltageMv));
        _autoVoltageController.SetCeiling(reply.LimitActive
            ? WELVALIX.Instrument.Models.WelvalixTestVoltage.V5
            : WELVALIX.Instrument.Models.WelvalixTestVoltage.V10);
    }
}
