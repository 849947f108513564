/*
 * Wraps an WelvalixScopeView for one instrument and keeps it in step with shared per-instrument state:
 * live captures and config replies from the session, the selected pin's golden and last-DUT traces
 * from the plan, a steppable list of past results from the UUT, frozen hold traces, and overlay
 * clearing that depends on the mode. Handlers are attached when the control enters the visual tree
 * and removed when it leaves. Store events carry an instrument id; handlers ignore other ids and
 * post the refresh to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument;
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;

namespace WELVALIX.App.Views.Welvalix;

public class WelvalixViScopePill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixSession _session;
    private readonly WelvalixScopeView _inner;
    private bool _subscribed;
    /// <summary>
    /// Each handler delegate is kept so that Unsubscribe can remove the exact instance that was
    /// added; null means nothing is attached.
    /// </summary>
    private Action<string>? _onPinSelectionChanged;
    private Action<string>? _onDocChanged;
    private Action<string>? _onHoldChanged;
    private Action<string>? _onBlink;
    private Action<string>? _onModeChanged;
    /// <summary>
    /// Past records for the selected pin, in the order WelvalixUutHistory.For returns them; _histIdx
    /// indexes into it, and -1 means no record is shown.
    /// </summary>
    private IReadOnlyList<WELVALIX.Instrument.TestPlan.WelvalixUutPinTest> _history = Array.Empty<WELVALIX.Instrument.TestPlan.WelvalixUutPinTest>();
    private int _histIdx = -1;

    public WelvalixViScopePill(string instrumentId, WelvalixSession session)
    {
        _instrumentId = instrumentId;
        _session      = session;

        _inner = new WelvalixScopeView();
        Content = _inner;
        // Hooked once in the constructor rather than in Subscribe, so repeated attach cycles never
        // add it twice.
        _inner.HistoryStepRequested += OnHistoryStep;

        // Attach and detach can happen more than once; the _subscribed flag stops a repeat attach
        // from adding a second set of handlers.
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    /// <summary>
    /// Hand the scope the configured golden-match fail limit. A corrupted or
    /// missing settings file leaves the scope's own fallback in force.
    /// </summary>
    private void ApplyMatchLimit()
    {
        try
        {
            var root = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            if (root is null)
                return;

            var settingsPath = System.IO.Path.Combine(root, "settings", "system_settings.json");
            if (!System.IO.File.Exists(settingsPath))
                return;

            var settings = WELVALIX.Core.Settings.SystemSettings.Load(settingsPath);
            _inner.SetMatchLimit(settings.Welvalix.GoldenMatchPercent);
        }
        catch
        {
        }
    }

    private void Subscribe()
    {
        if (_subscribed)
            return;

        _subscribed = true;
        // The limit is read from disk again on every attach, so an edited settings file takes
        // effect the next time the pill is attached.
        ApplyMatchLimit();
        _session.ConfigReplyReceived += OnConfigReply;
        _session.MeasurementReceived  += OnMeasurement;
        // Each Apply runs once before its handler is attached, so the view shows the current state
        // at once instead of waiting for the next change.
        ApplyCurrentSelection();
        _onPinSelectionChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                return;
            // Posted rather than run inline because the stores raise Changed on whichever thread
            // called Set.
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCurrentSelection);
        };
        WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;
        _onDocChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                return;
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCurrentSelection);
        };
        // One handler serves both stores: a plan change alters the golden and DUT traces, a UUT
        // change alters the history, and ApplyCurrentSelection rebuilds both.
        WelvalixPlanStore.Instance.Changed += _onDocChanged;
        WelvalixUutStore.Instance.Changed += _onDocChanged;
        ApplyHold();
        _onHoldChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                return;
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyHold);
        };
        _onBlink = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                return;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => _inner.Blink());
        };
        WelvalixBasicHoldStore.Instance.Changed += _onHoldChanged;
        WelvalixBasicHoldStore.Instance.BlinkRequested += _onBlink;
        ApplyModeOverlays();
        _onModeChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                return;
            Avalonia.Threading.Dispatcher.UIThread.Post(ApplyModeOverlays);
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
    }

    private void Unsubscribe()
    {
        // Session handlers depend on _subscribed and store handlers on their own non-null fields,
        // so a second call removes nothing.
        if (_subscribed)
        {
            _session.ConfigReplyReceived -= OnConfigReply;
            _session.MeasurementReceived -= OnMeasurement;
            _subscribed = false;
        }
        if (_onPinSelectionChanged is not null)
        {
            WelvalixPinSelectionStore.Instance.Changed -= _onPinSelectionChanged;
            _onPinSelectionChanged = null;
        }
        if (_onDocChanged is not null)
        {
            WelvalixPlanStore.Instance.Changed -= _onDocChanged;
            WelvalixUutStore.Instance.Changed -= _onDocChanged;
            _onDocChanged = null;
        }
        if (_onHoldChanged is not null)
        {
            WelvalixBasicHoldStore.Instance.Changed -= _onHoldChanged;
            _onHoldChanged = null;
        }
        if (_onBlink is not null)
        {
            WelvalixBasicHoldStore.Instance.BlinkRequested -= _onBlink;
            _onBlink = null;
        }
        if (_onModeChanged is not null)
        {
            WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            _onModeChanged = null;
        }
    }

    private void ApplyModeOverlays()
    {
        var mode = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
        // In a mode where pin overlays apply, the selected pin's overlays are drawn again;
        // otherwise they are cleared.
        if (WelvalixRibbonPolicy.PinOverlaysApplyIn(mode))
        {
            ApplyCurrentSelection();
            return;
        }

        _inner.ClearGoldenOverlay();
        _inner.ClearDutOverlay();
        _inner.ClearHistoryOverlay();
        _inner.SetHistoryReadout(null);
        _inner.SetStoredMatchReadout(null);
    }

    private void ApplyHold()
    {
        var held = WelvalixBasicHoldStore.Instance.Get(_instrumentId);
        // A trace the store no longer holds is dropped first, so a golden released by Auto
        // Freeze does not stay drawn when a frozen test arrives before this posted refresh.
        if (held.RefV is null || held.TestV is null)
            _inner.ClearFrozen();
        if (held.RefV is not null && held.RefI is not null)
            _inner.ShowFrozenReference(held.RefV, held.RefI);
        if (held.TestV is not null && held.TestI is not null)
            _inner.ShowFrozenTest(held.TestV, held.TestI);
    }

    private void ApplyCurrentSelection()
    {
        string? pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
        // With no pin selected, every pin-derived overlay and readout is reset and the history
        // cursor is emptied, so a later step does nothing.
        if (pinUid is null)
        {
            _inner.ClearGoldenOverlay();
            _inner.ClearDutOverlay();
            _inner.ClearHistoryOverlay();
            _inner.SetHistoryReadout(null);
            _inner.SetStoredMatchReadout(null);
            _history = Array.Empty<WELVALIX.Instrument.TestPlan.WelvalixUutPinTest>();
            _histIdx = -1;
            return;
        }

        var plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
        // Pins match on exact, case-sensitive Uid. A missing plan or pin leaves golden and dut
        // null, which clears both overlays.
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);

        var golden = pin?.GoldenSignature;
        if (golden is null)
            _inner.ClearGoldenOverlay();
        else
            _inner.ShowGoldenOverlay(golden.V, golden.I, golden.TestVoltageV, golden.ResistanceOhms, golden.FrequencyHz);

        var dut = pin?.LastDutSignature;
        if (dut is null)
            _inner.ClearDutOverlay();
        else
            _inner.ShowDutOverlay(dut.V, dut.I, dut.TestVoltageV, dut.ResistanceOhms, dut.FrequencyHz);

        var uut = WelvalixUutStore.Instance.Get(_instrumentId).Uut;
        // History comes from the UUT even when the plan has no matching pin.
        _history = WELVALIX.Instrument.TestPlan.WelvalixUutHistory.For(uut, pinUid);
        // Starts on the last record. With 5 records _histIdx is 4 and the readout starts "5/5";
        // with none it is -1 and ApplyHistory clears.
        _histIdx = _history.Count - 1;
        ApplyHistory();
        if (!WelvalixRibbonPolicy.PinOverlaysApplyIn(WelvalixWorkspaceModeStore.Instance.Get(_instrumentId)))
            ApplyModeOverlays();
    }

    private void OnHistoryStep(int delta)
    {
        if (_history.Count == 0)
            return;
        // Clamped, not wrapped: from index 0 a step of -1 stays at 0, and at 4 of 5 a step of +1
        // stays at 4; the display is still redrawn.
        _histIdx = Math.Clamp(_histIdx + delta, 0, _history.Count - 1);
        ApplyHistory();
    }

    private void ApplyHistory()
    {
        // An index out of range (-1 for empty history) clears the overlay, the counter and the
        // stored-match readout together.
        if (_histIdx < 0 || _histIdx >= _history.Count)
        {
            _inner.ClearHistoryOverlay();
            _inner.SetHistoryReadout(null);
            _inner.SetStoredMatchReadout(null);
            return;
        }
        var rec = _history[_histIdx];
        var sig = rec.DutSignature;
        // A record with no signature or no voltage samples still updates the match value and
        // counter; only its trace is cleared.
        if (sig is null || sig.V.Length == 0)
            _inner.ClearHistoryOverlay();
        else
            _inner.ShowHistoryOverlay(sig.V, sig.I);
        _inner.SetStoredMatchReadout(rec.MatchValue);
        // The position shown is one-based: index 2 of 7 renders "3/7", then two spaces and the
        // record's label.
        _inner.SetHistoryReadout($"{_histIdx + 1}/{_history.Count}  {WELVALIX.Instrument.TestPlan.WelvalixUutHistory.Label(rec)}");
    }

    private void OnConfigReply(WelvalixConfigReply reply)
    {
        _inner.ApplyConfigReply(reply.TestVoltageMv, reply.ResistanceOhms, reply.FrequencyHz, true, true, true);
    }

    private void OnMeasurement(SignatureCapture cap)
    {
        _inner.RenderFrame(cap.Voltages, cap.Currents);
        // Activity strings match exactly; any other value, including null, blanks the label in
        // white.
        switch (cap.Activity)
        {
            case "OpenCircuit":
                _inner.SetActivity("OPEN CIRCUIT", Color.Parse("#AAAAAA"));
                break;
            case "Stable":
                _inner.SetActivity($"STABLE ({cap.StableCount})", Color.Parse("#44FF88"));
                break;
            case "Varying":
                _inner.SetActivity("VARYING", Color.Parse("#FFC83A"));
                break;
            default:
                _inner.SetActivity("", Color.Parse("#FFFFFF"));
                break;
        }
    }
}
