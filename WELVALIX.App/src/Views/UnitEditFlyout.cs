/*
 * Both entry points create and configure a UnitEditPanel, return it through the out parameter so
 * the caller can read what was entered, and open it in a Flyout placed below the anchor. The
 * returned task completes when the flyout closes, whatever closed it. Its result is the panel's
 * Confirmed flag at that moment. The panel can close the flyout itself by raising CloseRequested.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;

namespace WELVALIX.App.Views;

/// <summary>
/// Factory for a click-to-edit Flyout containing a <see cref="UnitEditPanel"/>.
/// Two entry points:
/// • <see cref="ShowAsync"/> — 2-state unit toggle + value entry (distances,
///   volumes, tonnage, earnings).
/// • <see cref="ShowIntegerAsync"/> — plain integer entry (ships, people,
///   build-levels).
/// </summary>
public static class UnitEditFlyout
{
    public static Task<bool> ShowAsync(
        Control anchor, string label, string currentDisplayText,
        string smallUnitName, double smallUnitMultiplier,
        string largeUnitName, double largeUnitMultiplier,
        string bannerColour, bool startInSmallUnit,
        double minBase, double maxBase,
        out UnitEditPanel panel)
    {
        var p = new UnitEditPanel();
        p.ConfigureUnits(label, currentDisplayText,
                         smallUnitName, smallUnitMultiplier,
                         largeUnitName, largeUnitMultiplier,
                         bannerColour, startInSmallUnit,
                         minBase, maxBase);
        // The panel is handed out before the task is returned. That is why these methods return a
        // Task directly instead of being async, since async methods cannot have out parameters.
        panel = p;
        return ShowFlyout(anchor, p);
    }

    public static Task<bool> ShowIntegerAsync(
        Control anchor, string label, string currentDisplayText,
        string bannerColour, int minValue, int maxValue,
        out UnitEditPanel panel)
    {
        var p = new UnitEditPanel();
        p.ConfigureInteger(label, currentDisplayText, bannerColour, minValue, maxValue);
        panel = p;
        return ShowFlyout(anchor, p);
    }

    private static Task<bool> ShowFlyout(Control anchor, UnitEditPanel p)
    {
        var flyout = new Flyout
        {
            Content = p,
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard,
        };
        var tcs = new TaskCompletionSource<bool>();
        // Both handlers are declared first so that the Closed handler can refer to itself and to
        // the other handler when unsubscribing.
        EventHandler? onClosed = null;
        EventHandler? onCloseRequested = null;
        onClosed = (_, _) =>
        {
            flyout.Closed -= onClosed;
            p.CloseRequested -= onCloseRequested!;
            // TrySetResult does not throw if Closed ever fires again after the task has completed.
            tcs.TrySetResult(p.Confirmed);
        };
        onCloseRequested = (_, _) => flyout.Hide();
        flyout.Closed += onClosed;
        p.CloseRequested += onCloseRequested;
        flyout.Opened += (_, _) =>
            Dispatcher.UIThread.Post(p.FocusInput, DispatcherPriority.Loaded);
        flyout.ShowAt(anchor);
        return tcs.Task;
    }
}
