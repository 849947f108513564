/*
 * Hosts an WelvalixPcbView that mirrors the plan, pin selection and component selection held in the
 * per-instrument stores. While attached, it applies the current store state and then reapplies on
 * the UI thread whenever a store changes for this instrument. Clicks on the inner view are not
 * applied locally. They are written back to the stores, whose Changed events bring the selection
 * back here and to every other listener. Detaching removes all handlers.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Public wrapper around <see cref="WelvalixPcbView"/>. Loads the same plan +
    /// selection the parent tab uses. Subscribes to plan and selection-store
    /// updates so it stays in sync as the user edits.
    /// <para>
    /// Designed to be hosted as the content of an opacity-faded pill near the
    /// bottom-right of the PCB tab — useful as a pin-by-pin zoom aid while
    /// the main canvas stays mouse-interactive.
    /// </para>
    /// </summary>
    public class WelvalixPcbZoomPill : UserControl
    {
        readonly string _instrumentId;
        readonly WelvalixPcbView _inner;
        Action<string> _onPlanChanged;
        Action<string> _onPinSelectionChanged;

        // Component-pick affordances on the thumbnail, mirroring the main
        // PCB canvas: clicking a plan pin sets the active pin; clicking
        // a component chip mutates the component selection (the broader
        // highlight).
        Action<string> _onComponentSelectionChanged;
        Action<string> _onInnerPinClicked;
        Action<string> _onInnerComponentClicked;

        public WelvalixPcbZoomPill(string instrumentId)
        {
            _instrumentId = instrumentId;
            _inner = new WelvalixPcbView();
            Content = _inner;
            // Because subscriptions follow attachment, re-attaching the pill subscribes again and
            // refreshes it from the stores.
            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        // The pill's reactive content (plan changes, pin and component
        // selection) comes from the stores rather than the parent tab's
        // telemetry handler.
        void Subscribe()
        {
            // _onPlanChanged doubles as the subscribed flag, so a second attach without a detach
            // in between is ignored.
            if (_onPlanChanged != null) return;
            // Current state is applied before the handlers are hooked, so the view is correct at
            // once rather than only after the next store change.
            ApplyCurrentPlan();
            ApplyCurrentSelection();
            ApplyCurrentComponentSelection();
            _onPlanChanged = id =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                // Store events are raised on whichever thread calls Set, so the update is posted
                // to the UI thread before it touches the view.
                Dispatcher.UIThread.Post(ApplyCurrentPlan);
            };
            WelvalixPlanStore.Instance.Changed += _onPlanChanged;
            _onPinSelectionChanged = id =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                Dispatcher.UIThread.Post(ApplyCurrentSelection);
            };
            WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;
            _onComponentSelectionChanged = id =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                Dispatcher.UIThread.Post(ApplyCurrentComponentSelection);
            };
            WelvalixComponentSelectionStore.Instance.Changed += _onComponentSelectionChanged;

            // Writing to the store, instead of setting SelectedPinUid here, routes the click back
            // through _onPinSelectionChanged, so the pill updates the same way every other
            // listener does.
            _onInnerPinClicked = pinUid =>
                WelvalixPinSelectionStore.Instance.Set(_instrumentId, pinUid);
            _inner.PinClicked += _onInnerPinClicked;

            _onInnerComponentClicked = compUid =>
                WelvalixComponentSelectionStore.Instance.Set(_instrumentId, compUid);
            _inner.ComponentClicked += _onInnerComponentClicked;
        }

        void Unsubscribe()
        {
            if (_onPlanChanged != null)        { WelvalixPlanStore.Instance.Changed -= _onPlanChanged;               _onPlanChanged = null; }
            if (_onPinSelectionChanged != null){ WelvalixPinSelectionStore.Instance.Changed -= _onPinSelectionChanged; _onPinSelectionChanged = null; }
            if (_onComponentSelectionChanged != null) { WelvalixComponentSelectionStore.Instance.Changed -= _onComponentSelectionChanged; _onComponentSelectionChanged = null; }
            if (_onInnerPinClicked != null)    { _inner.PinClicked -= _onInnerPinClicked;                       _onInnerPinClicked = null; }
            if (_onInnerComponentClicked != null) { _inner.ComponentClicked -= _onInnerComponentClicked;        _onInnerComponentClicked = null; }
        }

        void ApplyCurrentPlan()
        {
            var (plan, planPath) = WelvalixPlanStore.Instance.Get(_instrumentId);
            // With no plan, the image is cleared but the plan path is still passed on, and SetPlan
            // is not called.
            if (plan == null) { _inner.SetImage(null, planPath); return; }
            var (path, imagePath) = WelvalixActiveImage.Resolve(plan);
            _inner.SetImage(imagePath, planPath);
            // Badge state for this instrument is re-read every time the plan is applied.
            var (passed, indeterminate) = WelvalixUutBadges.For(_instrumentId);
            _inner.SetPlan(plan, path, passed, indeterminate);
        }

        void ApplyCurrentSelection()
        {
            var pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            // The pin id is applied even when it is null or not in the plan. A null id clears the
            // pin highlight but leaves the component highlight as it was.
            _inner.SelectedPinUid = pinUid;
            if (pinUid == null) return;
            var plan = WelvalixPlanStore.Instance.Get(_instrumentId).Plan;
            var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
            if (pin == null) return;
            // A pin with a ComponentUid moves both the highlight and the view to that component. A
            // pin without one clears the component highlight, and the view stays where it is.
            _inner.SelectedComponentKey = pin.ComponentUid;
            if (!string.IsNullOrEmpty(pin.ComponentUid))
                _inner.CentreOnComponent(pin.ComponentUid);
        }

        void ApplyCurrentComponentSelection()
        {
            var key = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
            // An empty or null key leaves the current highlight and view as they are, so clearing
            // the component selection does not remove the highlight here.
            if (string.IsNullOrEmpty(key)) return;
            _inner.SelectedComponentKey = key;
            _inner.CentreOnComponent(key);
        }
    }
}
