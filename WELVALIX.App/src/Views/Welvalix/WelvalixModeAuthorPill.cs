/*
 * Drives the Author tab's Edit and Capture buttons and, through them, the auto-test coordinator
 * that the pill creates and owns. A click only writes the chosen mode into the shared
 * workspace-mode store. The pill's own store handler then calls ApplyMode, which starts or stops
 * the coordinator and refreshes button highlight and enablement. While the pill sits in the visual
 * tree, it forwards measurements and selection, plan, document-kind, amend, step-back,
 * acknowledgement and frequency events for its instrument to the coordinator. Detaching removes
 * every one of those handlers, so a detached pill leaves the coordinator unfed.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Mode pill for the Author tab — two buttons, Edit and Capture.
///
/// Edit mode is for pin CRUD; Capture mode learns golden signatures and auto-advances to the next
/// un-captured pin. The Auto Test and Manual Test buttons live in <see cref="WelvalixModeTestPill"/> on
/// the Test tab.
///
/// The pill also owns the auto-test coordinator: it feeds it measurements, selection changes and
/// store updates while attached to the visual tree.
/// </summary>
public sealed class WelvalixModeAuthorPill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixSession _session;
    private readonly WelvalixAutoTestCoordinator _coord;
    private readonly WelvalixPinVrfPlayback _vrfPlayback;
    private readonly WelvalixModeButton _editBtn;
    private readonly WelvalixModeButton _captureBtn;
    /// <summary>
    /// Keeps a second attach from adding every handler twice, and decides whether Unsubscribe
    /// removes the measurement handler.
    /// </summary>
    private bool _subscribed;

    // Handlers held as fields so `Unsubscribe` detaches cleanly on tree-detach.
    private Action<string>? _onPinSelectionChanged;
    private Action<string>? _onComponentSelectionChanged;
    private Action<string>? _onModeChanged;
    private Action<string>? _onPlanChanged;
    private Action<string>? _onUutChanged;
    private Action<string, string, string>? _onAmendRequested;
    private Action<string>? _onStepBackRequested;
    private Action<string>? _onCommonAckRequested;
    private Action<string>? _onAutoFreqEngagedChanged;
    private Action<string>? _onNextUntestedChanged;
    /// <summary>
    /// Identity of the last plan object seen in WelvalixPlanStore; the plan handler compares references,
    /// not contents, so only a different plan object restarts the coordinator.
    /// </summary>
    private object? _lastPlanRef;

    public WelvalixModeAuthorPill(string instrumentId, WelvalixSession session)
    {
        _instrumentId = instrumentId;
        _session = session;
        // The coordinator gets two callbacks: one it calls to read thresholds and one it calls to
        // retune the drive frequency.
        _coord = new WelvalixAutoTestCoordinator(
            instrumentId,
            // Force a fresh read on every call so settings edits take effect on the
            // next capture / test cycle without an app restart.
            thresholds: static () =>
            {
                // Any failure while finding the root or reading and parsing the settings file
                // drops to the defaults below, as does a missing root or file.
                try
                {
                    var root = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
                    if (root != null)
                    {
                        var path = System.IO.Path.Combine(root, "settings", "system_settings.json");
                        if (System.IO.File.Exists(path))
                        {
                            var ss = WELVALIX.Core.Settings.SystemSettings.Load(path);
                            // The tuple carries seven values then four for continuous
                            // recapture. The gain is turned from a percent into a fraction,
                            // e.g. 25 becomes 0.25. The order must match what the
                            // coordinator's thresholds parameter expects.
                            return (ss.Welvalix.SettleCycles, ss.Welvalix.GoldenMatchPercent,
                                ss.Welvalix.CaptureHoldCycles, ss.Welvalix.CaptureStablePercent,
                                ss.Welvalix.OpenCircuitPercent,
                                ss.Welvalix.HuntFrequencyOnCapture,
                                ss.Welvalix.AutoFreqGainPercent / 100d,
                                ss.Welvalix.ContinuousCapture, ss.Welvalix.RecaptureMatchPercent,
                                    ss.Welvalix.RecaptureFloorPercent, ss.Welvalix.RecaptureCycles);
                        }
                    }
                }
                catch
                {
                    // fall through to defaults
                }
                // A freshly constructed SystemSettings supplies the default Welvalix values, in the
                // same tuple shape as the file branch.
                var d = new WELVALIX.Core.Settings.SystemSettings().Welvalix;
                return (d.SettleCycles, d.GoldenMatchPercent,
                    d.CaptureHoldCycles, d.CaptureStablePercent, d.OpenCircuitPercent,
                    d.HuntFrequencyOnCapture, d.AutoFreqGainPercent / 100d,
                    d.ContinuousCapture, d.RecaptureMatchPercent, d.RecaptureFloorPercent,
                        d.RecaptureCycles);
            },
            // On a new PIN target, tune the drive to that pin's saved test (if any).
            setFrequency: f => _session.SetFrequency((int)f));

        // PIN_VRF playback shares the session and is subscribed and unsubscribed together with
        // this pill's handlers.
        _vrfPlayback = new WelvalixPinVrfPlayback(instrumentId, session);

        _editBtn = new WelvalixModeButton(
            glyph: "✎",
            label: "Edit",
            tooltip: "Edit mode: add, move or delete pins and components.",
            iconFile: "edit.png");
        _captureBtn = new WelvalixModeButton(
            glyph: "●",
            label: "Capture",
            tooltip: "Capture mode: probe each pin to record its golden signature; auto-advances to the next un-captured pin.",
            iconFile: "vitrace.png");

        // Clicks go through SelectMode, which only writes the store; the coordinator changes when
        // the store's Changed event reaches ApplyMode.
        _editBtn.Clicked += (_, _) => SelectMode(WelvalixWorkspaceMode.Edit);
        _captureBtn.Clicked += (_, _) => SelectMode(WelvalixWorkspaceMode.Capture);

        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 0,
        };
        row.Children.Add(_editBtn);
        row.Children.Add(_captureBtn);

        Content = row;

        // Wired once for the pill's lifetime, not per attach; any coordinator change, such as the
        // amend window arming, reposts RefreshVisuals.
        _coord.Changed += OnCoordChanged;

        // All store and session handlers live only while the pill is on screen; re-attaching runs
        // Subscribe again from scratch.
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    /// <summary>
    /// This is async void because it is a click handler; the try/catch keeps any exception from
    /// escaping it, and failures are only logged.
    /// </summary>
    private async void SelectMode(WelvalixWorkspaceMode mode)
    {
        try
        {
            // The mode is stored before the plan check, so it takes effect even when no plan is
            // open and the prompt below appears.
            WelvalixWorkspaceModeStore.Instance.Set(_instrumentId, mode);

            // The policy gets the mode and whether a master plan exists. When it asks for a nudge,
            // a message box is shown; no message appears when no top-level window is found.
            if (WelvalixRibbonPolicy.AuthorModeNeedsPlanNudge(
                    mode,
                    WelvalixMasterPlanStore.Instance.Get(_instrumentId).Item1 != null))
            {
                var host = TopLevel.GetTopLevel(this);
                if (host != null)
                    await WelvalixUutPromptWindow.ShowMessageAsync(
                        host, "No test plan open", "Open a Test Plan (*.ept) with Open Plan, or create one with New Plan.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WELVALIX] SelectMode failed: {ex}");
        }
    }

    /// <summary>
    /// Brings the coordinator in line with a stored mode; it is called from the mode and plan
    /// handlers and once at the end of Subscribe.
    /// </summary>
    private void ApplyMode(WelvalixWorkspaceMode mode)
    {
        // Amend re-arm: while an amend capture is in flight, a mode change is recorded but
        // does NOT switch / restart / stop the capture. WelvalixRibbonPolicy.RearmOnApply decides.
        if (!WelvalixRibbonPolicy.RearmOnApply(_coord.Mode))
        {
            Console.WriteLine("[WELVALIX-UUT] §20i amend armed — mode " +
                $"'{mode}' recorded; re-arm deferred until the capture completes");
            RefreshVisuals();
            return;
        }

        // Each case starts its run only when the coordinator is not already in that mode.
        // Re-applying the same mode, e.g. on re-attach while Capture is running, therefore does
        // not restart it.
        switch (mode)
        {
            case WelvalixWorkspaceMode.Edit:
            case WelvalixWorkspaceMode.Basic:
                // Both Basic and Edit drop the coordinator back to Idle.
                if (_coord.Mode != WelvalixAutoMode.Off)
                    _coord.Stop();
                break;
            case WelvalixWorkspaceMode.Capture:
                if (_coord.Mode != WelvalixAutoMode.Capture)
                    _coord.StartCapture();
                break;
            case WelvalixWorkspaceMode.AutoTest:
                if (_coord.Mode != WelvalixAutoMode.Test)
                    _coord.StartTest();
                break;
            case WelvalixWorkspaceMode.ManualTest:
                if (_coord.Mode != WelvalixAutoMode.ManualTest)
                    _coord.StartManualTest();
                break;
        }

        // Visuals must reflect the mode that did take, even without a coordinator action.
        RefreshVisuals();
    }

    /// <summary>
    /// Recomputes both buttons from three sources: the stored mode, the coordinator's amend flag
    /// and the open document's kind. It also writes the back-pin enable into WelvalixPrevPinStore.
    /// </summary>
    private void RefreshVisuals()
    {
        var mode = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
        var armed = _coord.AmendPinUid != null;
        var kind = WelvalixUutStore.Instance.KindFor(_instrumentId);

        // Active tab comes from the shared policy (mode + amend window).
        var active = WelvalixRibbonPolicy.ActiveTabFor(mode, armed);
        _editBtn.IsActive = active == WelvalixWorkspaceMode.Edit;
        _captureBtn.IsActive = active == WelvalixWorkspaceMode.Capture;

        WelvalixPrevPinStore.Instance.SetEnabled(_instrumentId, WelvalixRibbonPolicy.BackPinEnabled(mode, armed));

        // The document kind decides whether Edit and Capture are available; while the amend
        // window is armed, Capture stays addressable for the amend's golden re-learn.
        _editBtn.IsInteractionEnabled = WelvalixRibbonPolicy.ModeEnabled(WelvalixWorkspaceMode.Edit, kind);
        _captureBtn.IsInteractionEnabled = armed || WelvalixRibbonPolicy.ModeEnabled(WelvalixWorkspaceMode.Capture, kind);
    }

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;

        // Measurements go straight to the coordinator on the thread that raises them, without
        // posting to the UI thread.
        _session.MeasurementReceived += _coord.OnMeasurement;

        // Every handler drops events for other instruments, compared case-insensitively, because
        // the stores are shared singletons keyed by instrument id; most then post their work to
        // the UI thread.
        _onPinSelectionChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(_coord.OnPinSelectionChanged);
        };
        WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;

        _onComponentSelectionChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(_coord.OnComponentSelectionChanged);
        };
        WelvalixComponentSelectionStore.Instance.Changed += _onComponentSelectionChanged;

        _onModeChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // The mode is read back from the store rather than taken from the event, so a queued
            // post applies the latest value.
            Dispatcher.UIThread.Post(() => ApplyMode(WelvalixWorkspaceModeStore.Instance.Get(_instrumentId)));
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;

        _onPlanChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
            {
                var (newPlan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
                // A repeat notification for the same plan object is ignored. A new object stops
                // the run and re-applies the stored mode, so in Capture the new plan's pins are
                // captured from the start.
                if (ReferenceEquals(newPlan, _lastPlanRef)) return;
                _lastPlanRef = newPlan;
                // Drop any in-flight session so the new plan's pins are probed from scratch.
                _coord.Stop();
                ApplyMode(WelvalixWorkspaceModeStore.Instance.Get(_instrumentId));
            });
        };
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;

        // A document-kind change re-evaluates which buttons are enabled.
        _onUutChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(RefreshVisuals);
        };
        WelvalixUutStore.Instance.Changed += _onUutChanged;

        // Amend: a request stages the pin's golden re-learn on the coordinator.
        _onAmendRequested = (id, pinUid, note) =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() => _coord.StartAmendGolden(pinUid, note));
        };
        WelvalixAmendGoldenRequests.Instance.Requested += _onAmendRequested;
        _onStepBackRequested = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Unlike the other handlers, step-back calls the coordinator directly on the thread
            // that raised the request.
            _coord.StepBack();
        };
        WelvalixPrevPinStore.Instance.StepBackRequested += _onStepBackRequested;
        // Capture-complete acknowledgement relay.
        _onCommonAckRequested = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(_coord.AcknowledgeCommon);
        };
        WelvalixCommonAckRequests.Instance.Requested += _onCommonAckRequested;

        _onAutoFreqEngagedChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
                _coord.SetAutoFreqEngaged(WelvalixAutoFreqEngagedStore.Instance.Get(_instrumentId)));
        };
        WelvalixAutoFreqEngagedStore.Instance.Changed += _onAutoFreqEngagedChanged;

        // Re-seed the coordinator on every Next Untested flip.
        _onNextUntestedChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
                _coord.SetNextUntestedOnly(WelvalixNextUntestedStore.Instance.Get(_instrumentId)));
        };
        WelvalixNextUntestedStore.Instance.Changed += _onNextUntestedChanged;
        // Seed, then watch.
        _coord.SetNextUntestedOnly(WelvalixNextUntestedStore.Instance.Get(_instrumentId));

        // Per-pin PIN_VRF playback subscribes/unsubscribes in lockstep with this pill.
        _vrfPlayback.Subscribe();

        // Snapshot the current plan ref so the next plan Changed doesn't
        // immediately Stop()+re-arm a fresh session for the same plan.
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        _lastPlanRef = plan;

        // `Changed` only fires when the workspace mode *changes* — apply the stored mode now.
        ApplyMode(WelvalixWorkspaceModeStore.Instance.Get(_instrumentId));
    }

    /// <summary>
    /// Each handler is removed and nulled, so a second detach finds nothing to remove. The
    /// coordinator's own Changed subscription stays, since the pill owns the coordinator.
    /// </summary>
    private void Unsubscribe()
    {
        if (_subscribed)
        {
            _session.MeasurementReceived -= _coord.OnMeasurement;
            _subscribed = false;
        }
        if (_onPinSelectionChanged != null)
        {
            WelvalixPinSelectionStore.Instance.Changed -= _onPinSelectionChanged;
            _onPinSelectionChanged = null;
        }
        if (_onComponentSelectionChanged != null)
        {
            WelvalixComponentSelectionStore.Instance.Changed -= _onComponentSelectionChanged;
            _onComponentSelectionChanged = null;
        }
        if (_onModeChanged != null)
        {
            WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            _onModeChanged = null;
        }
        if (_onPlanChanged != null)
        {
            WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
            _onPlanChanged = null;
        }
        if (_onUutChanged != null)
        {
            WelvalixUutStore.Instance.Changed -= _onUutChanged;
            _onUutChanged = null;
        }
        if (_onAmendRequested != null)
        {
            WelvalixAmendGoldenRequests.Instance.Requested -= _onAmendRequested;
            _onAmendRequested = null;
        }
        if (_onCommonAckRequested != null)
        {
            WelvalixCommonAckRequests.Instance.Requested -= _onCommonAckRequested;
            _onCommonAckRequested = null;
        }
        if (_onStepBackRequested != null)
        {
            WelvalixPrevPinStore.Instance.StepBackRequested -= _onStepBackRequested;
            _onStepBackRequested = null;
        }
        if (_onAutoFreqEngagedChanged != null)
        {
            WelvalixAutoFreqEngagedStore.Instance.Changed -= _onAutoFreqEngagedChanged;
            _onAutoFreqEngagedChanged = null;
        }
        if (_onNextUntestedChanged != null)
        {
            WelvalixNextUntestedStore.Instance.Changed -= _onNextUntestedChanged;
            _onNextUntestedChanged = null;
        }
        // Playback unsubscribes on every detach, pairing with the Subscribe call made at attach.
        _vrfPlayback.Unsubscribe();
    }

    /// <summary>
    /// Posts rather than refreshing inline, so button updates always run on the UI thread.
    /// </summary>
    private void OnCoordChanged()
    {
        Dispatcher.UIThread.Post(RefreshVisuals);
    }
}
