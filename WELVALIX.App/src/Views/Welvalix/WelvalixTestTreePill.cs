/*
 * Wraps a test-plan tree for one instrument and keeps it in step with shared stores. Changes to
 * the plan, the pin pick, the component pick and the workspace mode are filtered by instrument id,
 * then posted to the UI thread, where they re-read the store and push the result into the inner
 * tree. Clicks in the tree go the other way, into the selection stores, so other views can follow.
 * Handlers are added when the control joins the visual tree and removed when it leaves, so a
 * detached panel holds no store handlers. A golden re-capture request from the tree becomes an
 * operator prompt and then a per-instrument request.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Per-instrument wrapper around <see cref="WelvalixTestTreeView"/> that
    /// subscribes to <see cref="WelvalixPlanStore"/> changes and forwards the
    /// updated plan into the tree view. It also keeps the pin and component
    /// picks in sync with the shared selection stores.
    /// </summary>
    public class WelvalixTestTreePill : UserControl
    {
        /// <summary>
        /// Every store lookup uses this id, and every incoming change event is matched against it
        /// ignoring case.
        /// </summary>
        private readonly string _instrumentId;
        private readonly WelvalixTestTreeView _inner;
        /// <summary>
        /// Each handler is kept in a field so Unsubscribe can remove the same delegate instance;
        /// removing a freshly built lambda would match nothing and leave the old one attached.
        /// _onPlanChanged also serves as the already-subscribed flag.
        /// </summary>
        private Action<string>? _onPlanChanged;
        private Action<string>? _onPinSelectionChanged;
        private Action<string>? _onComponentSelectionChanged;
        private Action<string>? _onModeChanged;
        private Action<string>? _onPinClicked;
        private Action<string>? _onComponentClicked;

        public WelvalixTestTreePill(string instrumentId)
        {
            _instrumentId = instrumentId;

            // The inner view is built once and survives attach and detach cycles; only the
            // handlers come and go.
            _inner = new WelvalixTestTreeView();
            Content = _inner;

            // Fires when the user opts into re-capturing a Golden pin. The pill
            // only knows the PIN uid; the serial number is pulled from the
            // document it already has in hand.
            _inner.AmendGoldenRequested += OnAmendGoldenRequested;

            // Avalonia 11 gives us Attached/Detached events for free;
            // no need for OnAttachedToVisualTree/Detached overrides
            // (which would shadow the protected base members).
            AttachedToVisualTree += (_, _) => Subscribe();
            // Attach and detach can each fire more than once over the control's life; Subscribe
            // and Unsubscribe check their fields, so repeats add or remove nothing extra.
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        /// <summary>
        /// User asked to re-capture a Golden pin's reference. We ask for the
        /// amend note right here — the pill has the instrument id and, through
        /// it, the open document — and only when a note comes back do we post
        /// the request to <see cref="WelvalixAmendGoldenRequests"/>.
        /// </summary>
        private async void OnAmendGoldenRequested(string pinUid)
        {
            try
            {
                // The top level is the owner for both dialogs below.
                TopLevel? topLevel = TopLevel.GetTopLevel(this);
                if (topLevel is null) return; // not parented yet — nothing to attribute the requester to

                (WelvalixUutFile? doc, _) = WelvalixUutStore.Instance.Get(_instrumentId);
                if (doc is null) return;      // no open session to attribute the request to

                (WelvalixPlanFile? plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
                // When no plan is open, plan is null, so pin is null as well.
                WelvalixPlanPin? pin = plan?.Pins.Find(p => p.Uid == pinUid);
                // For example, label "VCC" gives "VCC", while an empty label with PinNumber 12
                // gives "pin 12".
                string pinName = pin is not null && !string.IsNullOrEmpty(pin.Label)
                    ? pin.Label
                    : $"pin {pin?.PinNumber}";

                string? note = await WelvalixUutPromptWindow.AskAmendNoteAsync(topLevel, pinName, doc.Serial);
                if (string.IsNullOrEmpty(note)) return; // the operator changed their mind

                // Request returns false when nothing handles this instrument; the confirmed note
                // is then not kept anywhere, and only the message below is shown.
                if (!WelvalixAmendGoldenRequests.Instance.Request(_instrumentId, pinUid, note))
                {
                    // Nothing has subscribed for this instrument. Tell the
                    // operator instead of silently dropping the request they
                    // just confirmed.
                    await WelvalixUutPromptWindow.ShowMessageAsync(topLevel,
                        "Amend golden",
                        "Nothing is listening for amend requests (the mode pill is not loaded). The re-capture was NOT armed.",
                        "OK");
                }
            }
            catch (Exception ex)
            {
                // Async void: any escaping exception crashes the whole app.
                Console.WriteLine($"[WELVALIX] OnAmendGoldenRequested failed: {ex}");
            }
        }

        private void Subscribe()
        {
            // This guard makes Subscribe idempotent, so a second attach does not hook every
            // handler twice. Doubled handlers would run each refresh twice and leave one copy
            // attached after Unsubscribe.
            if (_onPlanChanged is not null) return;

            // Render whatever is already in the store before subscribing
            // so a pill opened after the sidebar already built a plan
            // shows the same content, and highlight any pin that was
            // already picked before this pill mounted.
            ApplyCurrentPlan();
            ApplyCurrentSelection();

            _onPlanChanged = (id) =>
            {
                // The stores are shared by all instruments, so each handler drops events for other
                // ids; "ABC1" and "abc1" count as the same instrument.
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                    return; // not us
                // Marshal onto the UI thread defensively — the
                // controller fires Changed on the thread that wrote
                // the file, which is the UI thread for our paths but
                // not assumed.
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCurrentPlan);
            };
            WelvalixPlanStore.Instance.Changed += _onPlanChanged;

            // Subscribe for further picks from the graph (or any other surface).
            _onPinSelectionChanged = (id) =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCurrentSelection);
            };
            WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;

            // Same pattern for component picks.
            _onComponentSelectionChanged = (id) =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCurrentComponentSelection);
            };
            WelvalixComponentSelectionStore.Instance.Changed += _onComponentSelectionChanged;
            // Unlike the plan and the pin pick, the component highlight is applied after its
            // handler is hooked.
            ApplyCurrentComponentSelection();

            // Re-light the pin highlight when the workspace switches into
            // Manual Test.
            _onModeChanged = (id) =>
            {
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                // A change to any other mode is ignored; only entering Manual Test re-reads the
                // pin pick.
                if (WelvalixWorkspaceModeStore.Instance.Get(_instrumentId)
                    != WelvalixWorkspaceMode.ManualTest) return;
                Avalonia.Threading.Dispatcher.UIThread.Post(ApplyCurrentSelection);
            };
            WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;

            // Forward inner-tree "pin clicked" up to the store so the
            // graph and any other subscriber pick it up.
            _onPinClicked = (pinUid) =>
                WelvalixPinSelectionStore.Instance.Set(_instrumentId, pinUid);
            // The click only writes to the store instead of touching the tree here, so the
            // highlight comes from the store the same way as picks made on any other surface.
            _inner.PinClicked += _onPinClicked;

            _onComponentClicked = (compUid) =>
                WelvalixComponentSelectionStore.Instance.Set(_instrumentId, compUid);
            _inner.ComponentClicked += _onComponentClicked;
        }

        /// <summary>
        /// Each handler is removed only if present and then nulled, so calling this twice, or
        /// before any Subscribe, does nothing. Nulling _onPlanChanged is what lets the next attach
        /// subscribe again.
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
            if (_onModeChanged is not null)
            {
                WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
                _onModeChanged = null;
            }
            if (_onPinClicked is not null)
            {
                _inner.PinClicked -= _onPinClicked;
                _onPinClicked = null;
            }
            if (_onComponentClicked is not null)
            {
                _inner.ComponentClicked -= _onComponentClicked;
                _onComponentClicked = null;
            }
        }

        /// <summary>
        /// The plan, the pending pin and component sets, and the document kind are all read fresh
        /// on each call, so one call rebuilds the tree from the current store state. A null file is
        /// passed on as is.
        /// </summary>
        private void ApplyCurrentPlan()
        {
            (WelvalixPlanFile? file, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
            (IReadOnlyCollection<string> pendingPins, IReadOnlyCollection<string> pendingComponents)
                = WelvalixUutBadges.For(_instrumentId);
            // The last argument is true only when the open document for this instrument is of kind
            // Uut.
            _inner.SetPlan(file, pendingPins, pendingComponents,
                WelvalixUutStore.Instance.KindFor(_instrumentId) == WelvalixDocumentKind.Uut);
            // The plan's items rebuild — re-light the pick on the fresh tiles.
            ApplyCurrentSelection();
        }

        private void ApplyCurrentSelection()
        {
            string? uid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            // A null uid from the store is passed on unchanged.
            _inner.SetSelectedPin(uid);
        }

        private void ApplyCurrentComponentSelection()
        {
            // This mirrors ApplyCurrentSelection but reads the component store, and it is called
            // on its own because the plan rebuild re-applies only the pin pick.
            string? uid = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
            _inner.SetSelectedComponent(uid);
        }
    }
}
