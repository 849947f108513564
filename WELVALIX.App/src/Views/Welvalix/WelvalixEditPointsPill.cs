/*
 * Shows and edits the one plan component currently picked for a single instrument, by wrapping an
 * inner edit view and relaying between it, shared singleton stores and the plan editor. Handlers
 * are attached when the control enters the visual tree and removed when it leaves. Plan and
 * selection changes for this instrument queue a refresh that resolves the component and its domain
 * choices for the view. View actions go to the plan editor: delete is confirmed first, and sort
 * first measures the board image.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Per-dock-panel wrapper around <see cref="WelvalixEditPointsView"/> scoped to one
/// instrument. Follows the selected component, falling back to the selected
/// pin's parent.
/// </summary>
public class WelvalixEditPointsPill : UserControl
{
    /// <summary>
    /// Store events carry an instrument id, and only ids equal to this one, ignoring case, are
    /// acted on.
    /// </summary>
    private readonly string _instrumentId;
    private readonly WelvalixEditPointsView _inner;

    /// <summary>
    /// Each handler is kept so the same delegate can be removed in Unsubscribe, and a non-null
    /// field marks that subscription as active.
    /// </summary>
    private Action<string>? _onPlanChanged;
    private Action<string>? _onPinSelectionChanged;
    private Action<string>? _onComponentSelectionChanged;
    private Action<string, string, string>? _onRenameRequested;
    private Action<string>? _onDeleteRequested;
    private Action<bool>? _onMovePinToggled;
    private Action<WelvalixSequenceSortChoice>? _onSortRequested;
    private Action<string>? _onDomainChosen;

    /// When true, <see cref="ApplyCurrentSelection"/> treats the selected
    /// component store's value as authoritative (component selection wins over
    /// pin selection). Flipped on component-selection change, off on pin-
    /// selection change. Component clicks win even when the same component
    /// contains a pin (e.g. clicking PC1's outline after PIN1 was selected on
    /// the schematic — both point to PC1, but the user's most recent click was
    /// on the component itself).
    private bool _componentSelectionIsCurrent;

    /// <summary>
    /// Uid bound by the last ApplyCurrentSelection, or null while the placeholder is shown; the
    /// domain handler does nothing while it is null or empty.
    /// </summary>
    private string? _currentComponentUid;

    public WelvalixEditPointsPill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _inner = new WelvalixEditPointsView();
        Content = _inner;

        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        // Already subscribed, so a second attach without a detach adds no duplicate handlers.
        if (_onPlanChanged is not null) return;

        _onPlanChanged = id =>
        {
            if (Match(id)) Dispatcher.UIThread.Post(ApplyCurrentSelection);
        };
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;

        _onPinSelectionChanged = id =>
        {
            if (!Match(id)) return;
            // The flag is set before the refresh is queued so that the refresh reads which store
            // the latest click went to.
            _componentSelectionIsCurrent = false;
            Dispatcher.UIThread.Post(ApplyCurrentSelection);
        };
        WelvalixPinSelectionStore.Instance.Changed += _onPinSelectionChanged;

        _onComponentSelectionChanged = id =>
        {
            if (!Match(id)) return;
            _componentSelectionIsCurrent = true;
            Dispatcher.UIThread.Post(ApplyCurrentSelection);
        };
        WelvalixComponentSelectionStore.Instance.Changed += _onComponentSelectionChanged;

        _onRenameRequested = (uid, name, notes) =>
            WelvalixPlanEditor.Instance.Rename(_instrumentId, uid, name, notes);
        _inner.RenameRequested += _onRenameRequested;

        // The task is discarded so the event returns at once while the confirmation dialog runs.
        _onDeleteRequested = uid => _ = ConfirmAndDeleteAsync(uid);
        _inner.DeleteRequested += _onDeleteRequested;

        _onMovePinToggled = active =>
            WelvalixPlanEditor.Instance.SetMovePinMode(_instrumentId, active);
        _inner.MovePinToggled += _onMovePinToggled;

        _onSortRequested = choice => HandleSort(choice);
        _inner.SortRequested += _onSortRequested;

        // Domain override only takes effect on the selected component; if the
        // current pick is a pin we treat it as the pin's parent component and
        // still allow override — same resolution that ApplyCurrentSelection uses.
        _onDomainChosen = domainUid =>
        {
            if (!string.IsNullOrEmpty(_currentComponentUid))
                WelvalixPlanEditor.Instance.SetComponentDomain(_instrumentId, _currentComponentUid!, domainUid);
        };
        _inner.DomainChosen += _onDomainChosen;

        // Binds the current selection right away instead of waiting for the next store change.
        ApplyCurrentSelection();
    }

    private void Unsubscribe()
    {
        // Each field is cleared after removal so that a later attach subscribes again.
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
        if (_onRenameRequested is not null)
        {
            _inner.RenameRequested -= _onRenameRequested;
            _onRenameRequested = null;
        }
        if (_onDeleteRequested is not null)
        {
            _inner.DeleteRequested -= _onDeleteRequested;
            _onDeleteRequested = null;
        }
        if (_onMovePinToggled is not null)
        {
            _inner.MovePinToggled -= _onMovePinToggled;
            _onMovePinToggled = null;
        }
        if (_onSortRequested is not null)
        {
            _inner.SortRequested -= _onSortRequested;
            _onSortRequested = null;
        }
        if (_onDomainChosen is not null)
        {
            _inner.DomainChosen -= _onDomainChosen;
            _onDomainChosen = null;
        }
    }

    private bool Match(string? id)
        => string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the stores (component selection wins if current, else pin
    /// selection's parent) against the active plan, then binds the panel.
    /// No selection → placeholder.
    /// </summary>
    private void ApplyCurrentSelection()
    {
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        WelvalixPlanComponent? comp = null;

        if (_componentSelectionIsCurrent)
        {
            // A component uid not found in the plan, for example after a delete, leaves comp null,
            // and the pin lookup below then runs.
            var compUid = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
            comp = plan?.Components.FirstOrDefault(c => c.Uid == compUid);
        }

        // Also reached when the component store is not current; a missing plan, or a pin with no
        // matching parent, gives null and the placeholder.
        if (comp is null)
        {
            var pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
            var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
            comp = pin is null ? null : plan?.Components.FirstOrDefault(c => c.Uid == pin.ComponentUid);
        }

        _inner.SetSelectedComponent(comp);
        // Track which component the user is currently editing so the domain
        // combo can apply an override without holding its own state.
        _currentComponentUid = comp?.Uid;
        var noDomains = Array.Empty<(string, string)>();
        if (comp is null)
        {
            _inner.SetDomainOptions(noDomains, null);
            return;
        }
        // When the picker is not visible, the view gets no domains and no current choice, the same
        // as with no component.
        var picker = WelvalixDomainPicker.For(plan, comp, workingDomainUid: null);
        _inner.SetDomainOptions(picker.Visible ? picker.Domains : noDomains,
                                picker.Visible ? picker.Current : null);
    }

    private async Task ConfirmAndDeleteAsync(string componentUid)
    {
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var comp = plan?.Components.FirstOrDefault(c => c.Uid == componentUid);
        // A component found in the plan means the plan is non-null, which the null-forgiving
        // access below relies on.
        if (comp is null) return;

        int pinCount = plan!.Pins.Count(p => p.ComponentUid == componentUid);
        var parent = TopLevel.GetTopLevel(this) as Window;
        // With no hosting Window no dialog can be shown, so nothing is deleted.
        if (parent is null) return;

        // The pin count picks the plural: 1 gives "1 pin", 3 gives "3 pins".
        var ok = await WelvalixMessageBox.ShowOkCancelAsync(parent,
            "Delete component?",
            $"Delete \"{comp.Name}\" and its {pinCount} pin{(pinCount == 1 ? "" : "s")}? This cannot be undone.",
            "Delete");
        if (!ok) return;

        WelvalixPlanEditor.Instance.Delete(_instrumentId, componentUid);
    }

    private void HandleSort(WelvalixSequenceSortChoice choice)
    {
        var (plan, planPath) = WelvalixPlanStore.Instance.Get(_instrumentId);
        // Returning early on an empty pin list also keeps the Max calls in the fallback off an
        // empty sequence.
        if (plan is null || plan.Pins.Count == 0) return;

        var (_, image) = WelvalixActiveImage.Resolve(plan);
        double w = 0, h = 0;
        var path = WelvalixPcbImagePath.Resolve(image, planPath ?? "");
        // The image's pixel size is the preferred extent; a missing file or a bitmap that fails to
        // load leaves w and h at zero.
        if (path is not null && System.IO.File.Exists(path))
        {
            try
            {
                using var bmp = new Avalonia.Media.Imaging.Bitmap(path);
                w = bmp.PixelSize.Width;
                h = bmp.PixelSize.Height;
            }
            catch { /* fall through to extent-max fallback */ }
        }
        // The fallback extent comes from pin positions, where +1 turns the largest coordinate into
        // a size: pins reaching x 799 and y 599 give 800 by 600.
        if (w <= 0 || h <= 0)
        {
            w = plan.Pins.Max(p => p.PixelX) + 1;
            h = plan.Pins.Max(p => p.PixelY) + 1;
        }
        // The strip fraction comes from a shared preference store, and the primary key and
        // secondary direction come from the user's choice.
        WelvalixPlanEditor.Instance.SortSequence(
            _instrumentId, w, h,
            WelvalixSequenceSortPrefStore.Instance.StripFraction,
            choice.Primary, choice.SecondaryDescending);
    }
}
