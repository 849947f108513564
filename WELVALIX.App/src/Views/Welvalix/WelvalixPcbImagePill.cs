/*
 * Binds one instrument's board view to the shared per-instrument stores and the plan editor. On
 * attach it hooks handlers onto the plan, pin and component selection, amend-armed, halt, flash,
 * wizard, move-pin, next-untested and workspace-mode events, and onto the inner view's click and
 * button events; on detach it removes every one. Store handlers drop events for other instrument
 * ids and post their work to the UI thread, so nothing runs inside a store's own Changed callback.
 * View events flow the other way: they write selections into the stores or call the plan editor,
 * so a click reaches the view only as a returning store event. The Apply methods each reread
 * current store state and push it into the view, so they serve both attach time and later events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.Core.Settings;      // reads skip-shorts threshold + next-untested default
using WELVALIX.Core.UI;
using WELVALIX.Instrument;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// View adapter that pulls the active plan from <see cref="WelvalixPlanStore"/> by instrument id
/// and forwards updates to the inner <see cref="WelvalixPcbView"/>. Host pages render this
/// control directly — they can't reach for a non-Avalonia singleton and they don't want a
/// direct dependency on the canvas control, so the adapter sits between them.
///
/// Per-instrument: each host page has its own id and watches its own plan slot, so
/// instruments stay correctly isolated.
///
/// Selection: subscribes to <see cref="WelvalixPinSelectionStore"/> for active pin highlight.
/// </summary>
public class WelvalixPcbImagePill : UserControl
{
    /// <summary>
    /// The instrument id fixed at construction. Every store read and write uses it, and every store
    /// event is compared with it case-insensitively before anything else happens.
    /// </summary>
    private readonly string            _instrumentId;
    /// <summary>
    /// The canvas view this control wraps and sets as its Content. It is created once and kept
    /// across detach and reattach; only its event hooks come and go.
    /// </summary>
    private readonly WelvalixPcbView        _inner;
    /// <summary>
    /// Besides holding the plan handler, this field doubles as the subscribed flag: Subscribe
    /// returns at once while it is non-null, and Unsubscribe sets it back to null.
    /// </summary>
    private Action<string>?                    _onPlanChanged;
    private Action<string>?                    _onPinSelectionChanged;
    private Action<string>?                    _onComponentSelectionChanged;
    /// <summary>
    /// Uid of the component last touched by pin or body. It is updated only through the
    /// WelvalixLastClickedComponent helpers on selection events, is never reset on detach, and is read
    /// by save-view, centre and the blink anchor.
    /// </summary>
    private string?                            _lastClickedComponentUid;
    // Subscription tracking for inner mouse events.
    private Action<string>?                    _onInnerPinClicked;
    private Action<string>?                    _onInnerComponentClicked;
    // True when the most recent ApplyCurrentSelection call resolved via the component store (no pin
    // involved). Used by the "Clear Golden" button to decide whether to clear the pin's or the
    // component's golden signature.
    private bool                               _lastSelectionWasComponent;
    // Wizard subscription slots.
    private Action<string, WelvalixCreateComponentRequest>? _onWizardStartRequested;
    /// <summary>
    /// The started handler is an empty placeholder, but it is still hooked and unhooked like the
    /// other wizard handlers, which forward anchors, completion and cancellation to the plan editor
    /// tagged with this instrument id.
    /// </summary>
    private Action<WelvalixCreateComponentRequest>?                  _onInnerWizardStarted;
    private Action<int, double, double>?                        _onInnerWizardAnchorPlaced;
    private Action<WelvalixCreateComponentRequest, System.Collections.Generic.IReadOnlyList<(double x, double y)>>? _onInnerWizardCompleted;
    private Action?                                              _onInnerWizardCancelled;
    private Action<string>?                                     _onWizardCancelRequested;
    // Move Pin mode subscription slots.
    private Action<string, bool>?              _onMovePinModeChanged;
    /// <summary>
    /// The view reports a pin uid and new coordinates; they go straight to the plan editor without
    /// touching any store here.
    /// </summary>
    private Action<string, double, double>?    _onInnerPinMoved;
    // Viewport save subscription slots.
    private Action?                            _onInnerViewportChanged;
    private Action?                            _onSaveViewToComponent;
    private Action?                            _onCentreComponent;
    private Action?                            _onBlinkDomain;
    /// <summary>
    /// Next Untested uses two handlers. The toggle writes the store and the settings file, and the
    /// change handler updates the button from the store, so a change from any writer of the store
    /// shows here.
    /// </summary>
    private Action?                            _onNextUntestedToggled;
    private Action<string>?                    _onNextUntestedChanged;
    // Amend-armed flash subscription.
    private Action<string>?                    _onAmendArmedChanged;
    // Common-DUT halt-for-move subscription.
    private Action<string>?                    _onCommonHaltChanged;
    // Step-flash subscription (shutter pulse when a step advances to a new pad).
    private Action<string>?                    _onCaptureFlash;
    /// <summary>
    /// Only raises an acknowledgement request for this instrument; it does not touch the halt
    /// display, which changes only through the halt store event.
    /// </summary>
    private Action?                            _onInnerCommonDone;
    // Clear Golden subscription slot.
    private Action?                            _onClearGolden;
    // Mark No Test subscription slot.
    private Action?                            _onMarkNoTest;
    // Skip Shorts subscription slot.
    private Action?                            _onSkipShorts;
    // Blink-mode cycle position. 0 = "at rest / start of a fresh cycle".
    // Reset to 0 when the plan has no domains or the blink is no longer running.
    private int                                _blinkCycleStep;
    // Where the first blink click of the current cycle landed — i.e. the domain
    // of the last-clicked component. Subsequent clicks rotate forward from this
    // anchor, NOT from wherever the cycle happens to be halted.
    private int                                _blinkCycleStart;
    // Workspace-mode subscription slot. Drives the visibility of the Clear Golden,
    // Skip Shorts and Next Untested buttons.
    private Action<string>?                    _onModeChanged;

    /// <summary>
    /// Builds the inner view once. All store and view hooks are made on attach, so a control that
    /// is created but never shown subscribes to nothing.
    /// </summary>
    public WelvalixPcbImagePill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _inner        = new WelvalixPcbView();
        Content       = _inner;

        // Attach and detach can repeat as tabs switch. Each attach rebuilds the handlers and
        // reapplies state, and each detach removes them so the long-lived store instances stop
        // referencing this control.
        AttachedToVisualTree  += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        // Guards against a second attach without a detach in between; without it every handler
        // would be added twice and each event would run twice.
        if (_onPlanChanged is not null) return;

        // Runs synchronously before any event is hooked, so the image and plan are in place before
        // the selection and halt lookups below read them.
        ApplyCurrentPlan();

        // Force a render pass now that the view is attached and visible so the
        // selected pin appears immediately when returning to the tab.
        Dispatcher.UIThread.Post(ApplyCurrentSelection, DispatcherPriority.Loaded);

        _onPlanChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Posting keeps ApplyCurrentPlan on the UI thread whichever thread raised the store
            // event.
            Dispatcher.UIThread.Post(ApplyCurrentPlan);
        };
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;

        _onPinSelectionChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            string? sel = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            // The flag is set to false only for a non-empty pin selection. Clearing the pin leaves
            // it as it was, so Clear Golden keeps following the last real selection type.
            if (!string.IsNullOrEmpty(sel)) _lastSelectionWasComponent = false;
            // Note which component the click belongs to so save-view / centre / blink actions
            // can target the right component even when no pin is selected.
            var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
            // Post so we don't re-enter PinSelectionStore.Set during its own Changed callback.
            Dispatcher.UIThread.Post(() =>
            {
                // sel and plan were read when the event fired, not when this posted work runs, so
                // the last-clicked component follows the selection that raised this event.
                _lastClickedComponentUid = WelvalixLastClickedComponent.OnPinSelection(_lastClickedComponentUid, sel, plan);
                ApplyCurrentSelection();
            });
        };
        WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;

        // Amend-armed flash reflects whatever pin is currently armed (survives page rebuilds).
        ApplyAmendArmed();
        _onAmendArmedChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(ApplyAmendArmed);
        };
        WelvalixAmendArmedStore.Instance.Changed += _onAmendArmedChanged;

        // Step-flash: pulse the shutter when a guided step advances to a new pad.
        _onCaptureFlash = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Each flash for this instrument posts one shutter pulse, with no merging, so rapid
            // step advances give one pulse each.
            Dispatcher.UIThread.Post(() => _inner.FlashShutter());
        };
        WelvalixCaptureFlash.Instance.Flashed += _onCaptureFlash;

        // Applied once at attach so a halt already in force shows before any new halt event
        // arrives.
        ApplyCommonHalt();
        _onCommonHaltChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(ApplyCommonHalt);
        };
        WelvalixCommonHaltStore.Instance.Changed += _onCommonHaltChanged;

        // Header "Done": post the common-move acknowledgement for this instrument.
        _onInnerCommonDone = () => WelvalixCommonAckRequests.Instance.Request(_instrumentId);
        _inner.CommonDoneClicked += _onInnerCommonDone;

        _onComponentSelectionChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            string? sel = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
            // Mirrors the pin handler: a non-empty component selection marks the latest selection
            // as a component, and an empty one leaves the flag alone.
            if (!string.IsNullOrEmpty(sel)) _lastSelectionWasComponent = true;
            // Post so we don't re-enter ComponentSelectionStore.Set during its own Changed callback.
            Dispatcher.UIThread.Post(() =>
            {
                _lastClickedComponentUid = WelvalixLastClickedComponent.OnComponentSelection(
                    _lastClickedComponentUid, sel);
                // ApplyCurrentComponentSelection returns early on an empty uid, so clearing the
                // component selection leaves the view's selected component and pin as they were.
                ApplyCurrentComponentSelection();
            });
        };
        WelvalixComponentSelectionStore.Instance.Changed += _onComponentSelectionChanged;

        // Force a render pass now that the view is attached and visible so the
        // selected component appears immediately when returning to the tab, if a component was
        // the last selection; otherwise the pin applied above stands.
        if (_lastSelectionWasComponent) Dispatcher.UIThread.Post(ApplyCurrentComponentSelection, DispatcherPriority.Loaded);

        // Forward inner-view lasso / click → store.
        _onInnerPinClicked = pinUid => WelvalixPinSelectionStore.Instance.Set(_instrumentId, pinUid);
        // The click is written into the store, not applied to the view. The view changes only when
        // the store's Changed event returns through the posted handler above, so it shows what the
        // store holds.
        _inner.PinClicked += _onInnerPinClicked;

        _onInnerComponentClicked = compUid => WelvalixComponentSelectionStore.Instance.Set(_instrumentId, compUid);
        // Body clicks take the same round trip: they land in the component selection store and
        // mark the selection as a component on the way back.
        _inner.ComponentClicked += _onInnerComponentClicked;

        // Wizard: global store fires this pill; we forward to inner view.
        _onWizardStartRequested = (id, req) =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Posted so the wizard starts on the UI thread after the plan editor's event has
            // returned.
            Dispatcher.UIThread.Post(() => _inner.StartCreateWizard(req));
        };
        WelvalixPlanEditor.Instance.WizardStartRequested += _onWizardStartRequested;

        // Wizard started: nothing to do here.
        _onInnerWizardStarted = _ => { };
        _inner.WizardStarted += _onInnerWizardStarted;

        // Anchors carry the wizard's pin number and coordinates as the view reports them; the pill
        // adds only this instrument's id.
        _onInnerWizardAnchorPlaced = (pinNumber, x, y) =>
            WelvalixPlanEditor.Instance.OnWizardAnchorPlaced(_instrumentId, pinNumber, x, y);
        _inner.WizardAnchorPlaced += _onInnerWizardAnchorPlaced;

        // Along with the anchors, completion passes the view's SaveViewToComponent method as a
        // delegate, so the plan editor can call back into this view.
        _onInnerWizardCompleted = (req, anchors) =>
            WelvalixPlanEditor.Instance.OnWizardCompleted(_instrumentId, req, anchors, _inner.SaveViewToComponent);
        _inner.WizardCompleted += _onInnerWizardCompleted;

        _onInnerWizardCancelled = () =>
            WelvalixPlanEditor.Instance.OnWizardCancelled(_instrumentId);
        _inner.WizardCancelled += _onInnerWizardCancelled;

        // Cancel from outside the view (global cancel request).
        _onWizardCancelRequested = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // A cancel requested from outside reaches the view only here. A cancel made inside the
            // view reaches the editor through WizardCancelled instead.
            Dispatcher.UIThread.Post(() => _inner.ExitCreateWizard());
        };
        WelvalixPlanEditor.Instance.WizardCancelRequested += _onWizardCancelRequested;

        // Move Pin.
        _onMovePinModeChanged = (id, active) =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // The editor's flag is copied onto the view as is, and only for a matching id, so only
            // this instrument's view enters or leaves Move Pin mode.
            Dispatcher.UIThread.Post(() => _inner.IsMovePinMode = active);
        };
        WelvalixPlanEditor.Instance.MovePinModeChanged += _onMovePinModeChanged;

        _onInnerPinMoved = (pinUid, newX, newY) =>
            WelvalixPlanEditor.Instance.MovePin(_instrumentId, pinUid, newX, newY);
        _inner.PinMoved += _onInnerPinMoved;

        // Viewport save: when the inner view's viewport changes (user pans/zooms manually),
        // save the current viewport to the store so it persists when navigating away and back.
        _onInnerViewportChanged = () =>
            WelvalixPcbViewportStore.Instance.Set(_instrumentId, _inner.GetViewport());
        _inner.ViewportChanged += _onInnerViewportChanged;

        // Record the initial viewport once the current dispatcher pass has run.
        Dispatcher.UIThread.Post(() =>
        {
            // This write happens on every attach, so the viewport the view reports after
            // reattaching replaces the stored one even if the user never panned.
            WelvalixPcbViewportStore.Instance.Set(_instrumentId, _inner.GetViewport());
        });

        // SaveViewToComponent: save to the last-clicked component (pin or body).
        _onSaveViewToComponent = () =>
            WelvalixPlanEditor.Instance.SaveComponentView(
                _instrumentId, _lastClickedComponentUid?.ToString() ?? "", _inner.SaveViewToComponent);
        // Runs even when no component has been clicked yet; the editor then receives an empty uid.
        _inner.SaveViewToComponentRequested += _onSaveViewToComponent;

        // Auto-centre on new component without starting repeated-test mode.
        _onCentreComponent = () =>
        {
            // Does nothing until some component has been clicked. Because the field survives
            // detach, a component clicked before a tab switch still counts.
            if (!string.IsNullOrEmpty(_lastClickedComponentUid))
                _inner.CentreComponentPanOnly(_lastClickedComponentUid.ToString());
        };
        _inner.CentreComponentRequested += _onCentreComponent;

        // Groups mode: rotate through each domain's pin overlay. Each click advances;
        // when the cycle says rest, the blink stops (no overlay).
        _onBlinkDomain = () =>
        {
            // The plan and domain list are read afresh on every click, so a plan edit between
            // clicks changes the rotation at once.
            var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
            var domains = WelvalixDomainPins.AllDomainsOrdered(plan);
            // With no domains there is nothing to blink: the view stops and the step resets, so
            // the first click after domains appear starts a clean cycle.
            if (domains.Count == 0) { _inner.StopBlink(); _blinkCycleStep = 0; return; }
            // If the blink is no longer running, restart the rotation cleanly.
            if (!_inner.IsDomainBlinking) _blinkCycleStep = 0;

            // First click of a clean cycle: anchor the cycle to the effective domain of the
            // last-clicked component. Subsequent clicks then rotate forward from that anchor.
            if (_blinkCycleStep == 0)
            {
                // With domains ["A","B","C"] and the last clicked component effectively in "B",
                // the start index becomes 1. If no component was clicked or its domain is not in
                // the list, the start stays 0.
                var clickedCanonDomain = WelvalixDomainPins.EffectiveDomainOf(plan, _lastClickedComponentUid);
                _blinkCycleStart = 0;
                for (int k = 0; k < domains.Count; k++)
                {
                    if (string.Equals(domains[k], clickedCanonDomain, StringComparison.Ordinal))
                    { _blinkCycleStart = k; break; }
                }
            }

            // Advance takes the fixed start, the current step and the domain count, and returns
            // the next step plus either an index into domains to show or null for rest. The index
            // is used on domains directly, so it must lie from 0 to Count minus 1.
            var (nextStep, overlay) = WelvalixDomainBlinkCycle.Advance(_blinkCycleStart, _blinkCycleStep, domains.Count);
            _blinkCycleStep = nextStep;
            // After a rest the view is no longer blinking, so the next click resets the step to 0
            // and re-anchors on the last clicked component.
            if (overlay is null) { _inner.StopBlink(); return; }
            _inner.BlinkDomainPins(WelvalixDomainPins.InDomain(plan, domains[overlay.Value]));
        };
        _inner.BlinkDomainRequested += _onBlinkDomain;

        // Next Untested toggle: flips the per-instrument flag and persists it as the global default.
        _onNextUntestedToggled = () =>
        {
            // Stores the inverse of the current flag. This handler never touches the button
            // itself; the button follows the store through the change handler below.
            bool next = !WelvalixNextUntestedStore.Instance.Get(_instrumentId);
            WelvalixNextUntestedStore.Instance.Set(_instrumentId, next);
            // The per-instrument choice is also written as the global default, and every attach
            // seeds the store from that default, overwriting the per-instrument flag.
            SaveNextUntestedOnly(next);
        };
        _inner.NextUntestedToggled += _onNextUntestedToggled;

        _onNextUntestedChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(() =>
                _inner.SetNextUntestedActive(WelvalixNextUntestedStore.Instance.Get(_instrumentId)));
        };
        WelvalixNextUntestedStore.Instance.Changed += _onNextUntestedChanged;

        // Seed the store and button visual from the persisted global default.
        WelvalixNextUntestedStore.Instance.Set(_instrumentId, LoadNextUntestedOnly());
        // Applied directly as well as through the change handler, so the button is correct before
        // any posted handler runs.
        _inner.SetNextUntestedActive(WelvalixNextUntestedStore.Instance.Get(_instrumentId));

        // Clear Golden clears either the pin's signature or the component's signature, whichever
        // was the most recent selection type.
        _onClearGolden = () =>
        {
            string? pinUid  = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            string? compUid = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
            // The component wins if it was selected last and its uid is set; otherwise the
            // selected pin wins; otherwise any selected component; with neither, nothing is
            // cleared. For example, after selecting pin P and then clicking component C, C's
            // golden is cleared, not P's.
            if (_lastSelectionWasComponent && !string.IsNullOrEmpty(compUid))
                WelvalixPlanEditor.Instance.ClearGoldenForComponent(_instrumentId, compUid);
            else if (!string.IsNullOrEmpty(pinUid)) WelvalixPlanEditor.Instance.ClearGolden(_instrumentId, pinUid);
            else if (!string.IsNullOrEmpty(compUid)) WelvalixPlanEditor.Instance.ClearGoldenForComponent(_instrumentId, compUid);
        };
        _inner.ClearGoldenRequested += _onClearGolden;

        // Mark No Test toggles the pin the view shows as selected: the clicked pin, or the first
        // pin of a clicked component.
        _onMarkNoTest = () =>
        {
            string? pinUid = _inner.SelectedPinUid;
            if (string.IsNullOrEmpty(pinUid)) return; // no pin selected → no-op
            // Toggles rather than sets, so a second request on the same pin undoes the mark;
            // RefreshMarkNoTestLabel keeps the menu wording in step with which way it will go.
            WelvalixPlanEditor.Instance.ToggleNoTest(_instrumentId, pinUid);
        };
        _inner.MarkNoTestRequested += _onMarkNoTest;

        // Skip Shorts: one-shot scan of the captured signatures, marking the shorts and reporting
        // what it did. The threshold comes from the persisted settings.
        _onSkipShorts = async () =>
        {
            // The threshold is read from disk on each request, so a settings change applies to the
            // next scan without reattaching.
            double ohms = LoadSkipShortsOhms();
            var r = WelvalixPlanEditor.Instance.ScanForShorts(_instrumentId, ohms);
            // The scan always runs, but its counts are shown only when the control has a top-level
            // window.
            if (TopLevel.GetTopLevel(this) is { } topLevel)
            {
                string msg =
                    $"Scanned {r.GoldenScanned} captured signature(s).\n\n" +
                    $"Marked {r.MarkedShort} pin(s) as shorts (resistance below {ohms:0.0} ohm). " +
                    "They are now dark grey and Auto Test skips them. Re-run any time to update.";
                // The async lambda is stored as an Action, so the view's event returns at the
                // first await and the message box stays open without blocking the caller.
                await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "Skip Shorts", msg, "OK");
            }
        };
        _inner.SkipShortsRequested += _onSkipShorts;

        // Update button visibility whenever the workspace mode changes.
        _onModeChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            Dispatcher.UIThread.Post(ApplyClearGoldenVisibility);
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;

        // Apply current mode immediately.
        ApplyClearGoldenVisibility();
    }

    // Clear-Golden is hidden in Auto Test.
    private void ApplyClearGoldenVisibility()
    {
        var mode = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
        // In Edit only Clear Golden shows. History shows Clear Golden and Next Untested, Auto Test
        // shows Skip Shorts and Next Untested, and any other mode hides all three.
        _inner.SetClearGoldenVisible(mode is WelvalixWorkspaceMode.Edit or WelvalixWorkspaceMode.History);
        // Skip Shorts is offered in Auto Test only.
        _inner.SetSkipShortsVisible(mode == WelvalixWorkspaceMode.AutoTest);
        _inner.SetNextUntestedVisible(mode is WelvalixWorkspaceMode.AutoTest or WelvalixWorkspaceMode.History);
    }

    /// <summary>
    /// Reads the skip-shorts ohms threshold from system_settings.json. Returns the
    /// SystemSettings default if the file is missing or unreadable.
    /// </summary>
    private static double LoadSkipShortsOhms()
    {
        try
        {
            // The root is found from the application base directory, and the file is
            // root/settings/system_settings.json. Any exception while finding or loading it is
            // swallowed, and the default from a fresh SystemSettings is returned.
            string? root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            if (root is not null)
            {
                string path = Path.Combine(root, "settings", "system_settings.json");
                if (File.Exists(path))
                    return SystemSettings.Load(path).Welvalix.SkipShortsOhms;
            }
        }
        catch { }
        return new SystemSettings().Welvalix.SkipShortsOhms;
    }

    /// <summary>
    /// Same lookup and fallback as LoadSkipShortsOhms, for the Next Untested default read on every
    /// attach.
    /// </summary>
    private static bool LoadNextUntestedOnly()
    {
        try
        {
            string? root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            if (root is not null)
            {
                string path = Path.Combine(root, "settings", "system_settings.json");
                if (File.Exists(path))
                    return SystemSettings.Load(path).Welvalix.NextUntestedOnly;
            }
        }
        catch { }
        return new SystemSettings().Welvalix.NextUntestedOnly;
    }

    private static void SaveNextUntestedOnly(bool value)
    {
        try
        {
            // Without a root, or on any error, nothing is written and the store keeps the value
            // already set, so the flag lasts only until the next attach reseeds it.
            string? root = WelvalixRootResolver.FindRoot(AppContext.BaseDirectory);
            if (root is null) return;
            SettingsMutator.Update(
                Path.Combine(root, "settings", "system_settings.json"),
                s => s.Welvalix.NextUntestedOnly = value);
        }
        catch { }
    }

    /// <summary>
    /// Each handler is removed only if set, then nulled, so Unsubscribe does no harm when called
    /// twice or before Subscribe. Nulling _onPlanChanged lets the next attach subscribe again.
    /// </summary>
    private void Unsubscribe()
    {
        if (_onPlanChanged is not null)
        {
            WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
            _onPlanChanged = null;
        }
        if (_onPinSelectionChanged is not null)
        {
            WelvalixPinSelectionStore.Instance.Changed -= _onPinSelectionChanged;
            _onPinSelectionChanged = null;
        }
        if (_onComponentSelectionChanged is not null)
        {
            WelvalixComponentSelectionStore.Instance.Changed -= _onComponentSelectionChanged;
            _onComponentSelectionChanged = null;
        }
        // Amend-armed flash.
        if (_onAmendArmedChanged is not null)
        {
            WelvalixAmendArmedStore.Instance.Changed -= _onAmendArmedChanged;
            _onAmendArmedChanged = null;
        }
        // Step-flash.
        if (_onCaptureFlash is not null)
        {
            WelvalixCaptureFlash.Instance.Flashed -= _onCaptureFlash;
            _onCaptureFlash = null;
        }
        // Common-DUT halt-for-move.
        if (_onCommonHaltChanged is not null)
        {
            WelvalixCommonHaltStore.Instance.Changed -= _onCommonHaltChanged;
            _onCommonHaltChanged = null;
        }
        if (_onInnerCommonDone is not null)
        {
            _inner.CommonDoneClicked -= _onInnerCommonDone;
            _onInnerCommonDone = null;
        }
        if (_onMarkNoTest is not null)
        {
            _inner.MarkNoTestRequested -= _onMarkNoTest;
            _onMarkNoTest = null;
        }
        if (_onSkipShorts is not null)
        {
            _inner.SkipShortsRequested -= _onSkipShorts;
            _onSkipShorts = null;
        }
        if (_onClearGolden is not null)
        {
            _inner.ClearGoldenRequested -= _onClearGolden;
            _onClearGolden = null;
        }
        if (_onModeChanged is not null)
        {
            WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            _onModeChanged = null;
        }
        if (_onInnerPinClicked is not null)
        {
            _inner.PinClicked -= _onInnerPinClicked;
            _onInnerPinClicked = null;
        }
        if (_onInnerComponentClicked is not null)
        {
            _inner.ComponentClicked -= _onInnerComponentClicked;
            _onInnerComponentClicked = null;
        }
        if (_onWizardStartRequested is not null)
        {
            WelvalixPlanEditor.Instance.WizardStartRequested -= _onWizardStartRequested;
            _onWizardStartRequested = null;
        }
        if (_onInnerWizardStarted is not null)
        {
            _inner.WizardStarted -= _onInnerWizardStarted;
            _onInnerWizardStarted = null;
        }
        if (_onInnerWizardAnchorPlaced is not null)
        {
            _inner.WizardAnchorPlaced -= _onInnerWizardAnchorPlaced;
            _onInnerWizardAnchorPlaced = null;
        }
        if (_onInnerWizardCompleted is not null)
        {
            _inner.WizardCompleted -= _onInnerWizardCompleted;
            _onInnerWizardCompleted = null;
        }
        if (_onInnerWizardCancelled is not null)
        {
            _inner.WizardCancelled -= _onInnerWizardCancelled;
            _onInnerWizardCancelled = null;
        }
        if (_onWizardCancelRequested is not null)
        {
            WelvalixPlanEditor.Instance.WizardCancelRequested -= _onWizardCancelRequested;
            _onWizardCancelRequested = null;
        }
        if (_onMovePinModeChanged is not null)
        {
            WelvalixPlanEditor.Instance.MovePinModeChanged -= _onMovePinModeChanged;
            _onMovePinModeChanged = null;
        }
        if (_onInnerPinMoved is not null)
        {
            _inner.PinMoved -= _onInnerPinMoved;
            _onInnerPinMoved = null;
        }
        if (_onInnerViewportChanged is not null)
        {
            _inner.ViewportChanged -= _onInnerViewportChanged;
            _onInnerViewportChanged = null;
        }
        if (_onSaveViewToComponent is not null)
        {
            _inner.SaveViewToComponentRequested -= _onSaveViewToComponent;
            _onSaveViewToComponent = null;
        }
        if (_onCentreComponent is not null)
        {
            _inner.CentreComponentRequested -= _onCentreComponent;
            _onCentreComponent = null;
        }
        if (_onBlinkDomain is not null)
        {
            _inner.BlinkDomainRequested -= _onBlinkDomain;
            _onBlinkDomain = null;
        }
        if (_onNextUntestedToggled is not null)
        {
            _inner.NextUntestedToggled -= _onNextUntestedToggled;
            _onNextUntestedToggled = null;
        }
        if (_onNextUntestedChanged is not null)
        {
            WelvalixNextUntestedStore.Instance.Changed -= _onNextUntestedChanged;
            _onNextUntestedChanged = null;
        }
        // Cancel any running blink without re-rendering — the view may already be
        // detached by the time we get here.
        _inner.StopBlinkNoRedraw();
    }

    // ────────────────────────────────────────────────────────────────
    private void ApplyAmendArmed()
    {
        // The amend-armed flash tells the operator which pin a step wants testpads amended on,
        // labelled by the pin's label (or its number when it has none).
        string? armedUid = WelvalixAmendArmedStore.Instance.ArmedPin(_instrumentId);
        // An empty or missing armed uid clears the flash.
        if (string.IsNullOrEmpty(armedUid))
        {
            _inner.SetAmendArmed(null);
            return;
        }
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == armedUid);
        // An unknown pin, or no plan, shows the raw uid. A pin with an empty label and pin number
        // 7 shows "Pin 7"; otherwise the pin's label is shown.
        string label = pin is null ? armedUid
                    : string.IsNullOrEmpty(pin.Label) ? $"Pin {pin.PinNumber}" : pin.Label;
        _inner.SetAmendArmed(label);
    }

    private void ApplyCommonHalt()
    {
        // The common-DUT halt shows the halted state and the name of the halted pin's component.
        string? haltUid = WelvalixCommonHaltStore.Instance.HaltedPin(_instrumentId);
        // With no halted pin the halt display is cleared.
        if (string.IsNullOrEmpty(haltUid))
        {
            _inner.SetCommonHalt(false, null);
            return;
        }
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var pin  = plan?.Pins.FirstOrDefault(p => p.Uid == haltUid);
        // The halted state is shown even when the pin or its component cannot be found; only the
        // name is then null.
        var comp = pin is null ? null : plan?.Components.FirstOrDefault(c => c.Uid == pin.ComponentUid);
        _inner.SetCommonHalt(true, comp?.Name);
    }

    private void ApplyCurrentPlan()
    {
        var (plan, source) = WelvalixPlanStore.Instance.Get(_instrumentId);
        // With no plan only the image is cleared; SetPlan and the Mark No Test label refresh are
        // skipped.
        if (plan is null)
        {
            _inner.SetImage(null, source);
            return;
        }
        // Resolve gives both the resolved path handed to SetPlan and the image path loaded by
        // SetImage.
        var (resolvedPath, imagePath) = WelvalixActiveImage.Resolve(plan);
        _inner.SetImage(imagePath, source);
        // Golden and damaged uid sets are looked up per instrument on every plan change and passed
        // to the view with the plan.
        var (goldenUids, damagedUids) = WelvalixUutBadges.For(_instrumentId);
        _inner.SetPlan(plan, resolvedPath, goldenUids, damagedUids);
        // Refresh the Mark No Test label so it reflects the current plan after a switch.
        RefreshMarkNoTestLabel();
    }

    private void ApplyCurrentComponentSelection()
    {
        string? compUid = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
        // Because of this early return, an empty selection never clears the view's selected
        // component.
        if (string.IsNullOrEmpty(compUid)) return;
        _inner.SelectedComponentKey = compUid;
        // Pick the lowest-numbered pin in this component and set SelectedPinUid so that
        // Mark No Test has a known target when the user hasn't clicked a pin yet.
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        // The lowest number wins: for a component whose pins are numbered 3, 1 and 2, pin 1
        // becomes the view's selected pin. Only the view's SelectedPinUid is set; the pin
        // selection store is left unchanged.
        var firstPin = plan?.Pins
            .Where(p => WELVALIX.Instrument.TestPlan.WelvalixPinMarkerBuilder.ComponentKey(p) == compUid)
            .OrderBy(p => p.PinNumber)
            .FirstOrDefault();
        if (firstPin is not null) _inner.SelectedPinUid = firstPin.Uid;
        RefreshMarkNoTestLabel();
        // Centres only when the view's AutoCentre is on; unlike the pin path, it does not check
        // for auto-repeat.
        if (_inner.AutoCentre) _inner.CentreOnComponent(compUid);
    }

    // Push the current pin's NoTest state into the view so the right-click menu label reads
    // "Mark No Test" or "Unmark No Test" to match what the click will do.
    private void RefreshMarkNoTestLabel()
    {
        // With no selection, no plan or an unknown uid, the view gets false, so the label offers
        // to mark.
        string? pinUid = _inner.SelectedPinUid;
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
        _inner.SetMarkNoTestState(pin?.NoTest == true);
    }

    private void ApplyCurrentSelection()
    {
        string? pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
        _inner.SelectedPinUid = pinUid;
        // The label is refreshed before any return below, so it follows the pin the view now
        // shows.
        RefreshMarkNoTestLabel();
        // A null selection clears the view's pin but leaves its selected component in place.
        if (pinUid is null) return;
        // Resolve pin → component and keep that component's body in view.
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
        // A uid that is not in the current plan stops here and leaves the component key unchanged.
        if (pin is null) return;
        // The component key is set to the pin's ComponentUid, so selecting a pin also highlights
        // its component body.
        _inner.SelectedComponentKey = pin.ComponentUid;
        // Auto-repeat owns the canvas during a run — don't snap the view around.
        if (_inner.AutoCentre && !WelvalixPlanEditor.Instance.IsAutoRepeating(_instrumentId))
            _inner.CentreOnPin(pinUid);
    }
}
