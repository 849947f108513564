/*
 * Shows a second, overview copy of one instrument's board in the PCB Navigator section: the active
 * image of the plan in WelvalixPlanStore with its markers, fitted to the section and without the
 * tool strip. It follows the pin and component selection stores, and a click on a pin or a body
 * writes that selection into the stores, so the PCB Image section and every other view follow it.
 * Store handlers are hooked on attach, drop events for other instrument ids, post their work to
 * the UI thread and are removed on detach.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// PCB Navigator: a tool-less <see cref="WelvalixPcbView"/> of the open plan's board that shows
/// and sets the selected pin and component of one instrument.
/// </summary>
public sealed class WelvalixPcbNavigatorPill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixPcbView _inner;
    /// <summary>Non-null exactly while subscribed, so it also serves as the subscribed flag.</summary>
    private Action<string>? _onPlanChanged;
    private Action<string>? _onPinChanged;
    private Action<string>? _onComponentChanged;

    public WelvalixPcbNavigatorPill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _inner = new WelvalixPcbView();
        _inner.ToolStrip.IsVisible = false;
        // Clicks only write the stores; the view changes when the store events come back.
        _inner.PinClicked += uid => WelvalixPinSelectionStore.Instance.Set(_instrumentId, uid);
        _inner.ComponentClicked += uid => WelvalixComponentSelectionStore.Instance.Set(_instrumentId, uid);
        Content = _inner;

        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        if (_onPlanChanged is not null) return;
        ApplyPlan();
        _onPlanChanged = ForThisInstrument(ApplyPlan);
        _onPinChanged = ForThisInstrument(ApplyPin);
        _onComponentChanged = ForThisInstrument(ApplyComponent);
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;
        WelvalixPinSelectionStore.Instance.Changed += _onPinChanged;
        WelvalixComponentSelectionStore.Instance.Changed += _onComponentChanged;
    }

    private void Unsubscribe()
    {
        if (_onPlanChanged is null) return;
        WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
        WelvalixPinSelectionStore.Instance.Changed -= _onPinChanged;
        WelvalixComponentSelectionStore.Instance.Changed -= _onComponentChanged;
        _onPlanChanged = _onPinChanged = _onComponentChanged = null;
    }

    private Action<string> ForThisInstrument(Action apply) => id =>
    {
        if (string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
            Dispatcher.UIThread.Post(apply);
    };

    /// <summary>Loads the plan's active image and markers, then reapplies the selection.</summary>
    private void ApplyPlan()
    {
        var (plan, source) = WelvalixPlanStore.Instance.Get(_instrumentId);
        if (plan is null)
        {
            _inner.SetImage("", source);
            return;
        }
        var (imageId, imagePath) = WelvalixActiveImage.Resolve(plan);
        _inner.SetImage(imagePath, source);
        var (goldenUids, damagedUids) = WelvalixUutBadges.For(_instrumentId);
        _inner.SetPlan(plan, imageId, goldenUids, damagedUids);
        ApplyComponent();
        ApplyPin();
    }

    /// <summary>Marks the selected pin and the component it belongs to.</summary>
    private void ApplyPin()
    {
        string? pinUid = WelvalixPinSelectionStore.Instance.Get(_instrumentId);
        _inner.SelectedPinUid = pinUid;
        var (plan, _) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var pin = plan?.Pins.FirstOrDefault(p => p.Uid == pinUid);
        if (pin is not null) _inner.SelectedComponentKey = pin.ComponentUid;
    }

    /// <summary>Marks the selected component; an empty selection leaves the marking as it is.</summary>
    private void ApplyComponent()
    {
        string? compUid = WelvalixComponentSelectionStore.Instance.Get(_instrumentId);
        if (!string.IsNullOrEmpty(compUid)) _inner.SelectedComponentKey = compUid;
    }
}
