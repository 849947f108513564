/*
 * Shows the failing-test tree for one instrument and keeps it current. While attached to the
 * visual tree, it listens for plan-store changes and re-feeds the inner view with the plan and the
 * document's pass and fail badge sets. A clicked leaf pin becomes the instrument's pin selection.
 * Both handlers exist only between attach and detach.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Instrument.Protocol;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Pill that hosts an WelvalixBadTestTreeView. Subscribes to
    /// WelvalixPlanStore.Changed for the bound instrument and re-scans the
    /// tree on each mutation, so the tree refreshes without the panel
    /// remounting.
    /// </summary>
    public class WelvalixBadTestTreePill : UserControl
    {
        private readonly string _instrumentId;
        private readonly WelvalixBadTestTreeView _inner;
        private Action<string>? _onPlanChanged;
        private Action<string>? _onPinClicked;

        public WelvalixBadTestTreePill(string instrumentId)
        {
            _instrumentId = instrumentId;
            _inner = new WelvalixBadTestTreeView();
            Content = _inner;

            // Subscribe lazily on attach; drop on detach so a recycled
            // pill doesn't keep stale closures alive.
            AttachedToVisualTree += (_, _) => Subscribe();
            DetachedFromVisualTree += (_, _) => Unsubscribe();
        }

        private void Subscribe()
        {
            // A second attach without a detach is ignored. Each real attach repaints at once, so a
            // re-attached pill shows the current plan before any change arrives.
            if (_onPlanChanged != null) return;
            ApplyCurrentPlan();
            _onPlanChanged = id =>
            {
                // Changed names an instrument; changes for other instruments are skipped,
                // comparing ids case-insensitively.
                if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
                // Posting moves the repaint onto the UI thread, whichever thread raised Changed.
                Dispatcher.UIThread.Post(ApplyCurrentPlan);
            };
            WelvalixPlanStore.Instance.Changed += _onPlanChanged;
            // Row click on a leaf pin selects that pin.
            _onPinClicked = pinUid =>
            {
                // Writing the shared selection store makes every pane that reads it follow the
                // clicked pin.
                WelvalixPinSelectionStore.Instance.Set(_instrumentId, pinUid);
            };
            _inner.PinClicked += _onPinClicked;
        }

        private void Unsubscribe()
        {
            // The delegates are kept in fields so the exact instances can be removed. Nulling them
            // lets the next attach subscribe again.
            if (_onPlanChanged != null)
            {
                WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
                _onPlanChanged = null;
            }
            if (_onPinClicked != null)
            {
                _inner.PinClicked -= _onPinClicked;
                _onPinClicked = null;
            }
        }

        private void ApplyCurrentPlan()
        {
            var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
            // Pull the UUT-file-scoped badge sets so verdict changes
            // repaint the tree; badges are not stored on the plan.
            var (passed, failed) = WelvalixUutBadges.For(_instrumentId);
            _inner.SetPlan(plan, passed, failed);
        }
    }
}
