/*
 * Opens a ValueEditPanel in a flyout below the anchor and reports the result as a task. The
 * panel's close request hides the flyout. The flyout's Closed event then unhooks both handlers and
 * completes the task with Confirmed, so any close without Enter yields false.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.App.Views;
using System.Threading.Tasks;

namespace WELVALIX.App.Views;

/// <summary>Inline value editor shown in a flyout below its anchor.</summary>
public static class ValueEditFlyout
{
    public static Task<bool> ShowAsync(Control anchor, string label, string initialValue, string? borderColour, out ValueEditPanel panel)
    {
        var p = new ValueEditPanel();
        p.Configure(label, initialValue, borderColour);
        // Handed out so the caller can read ResultValue after the task completes.
        panel = p;
        var flyout = new Flyout
        {
            Content = p,
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };

        var tcs = new TaskCompletionSource<bool>();
        EventHandler? onClosed = null;
        EventHandler? onCloseRequested = null;

        onClosed = (_, _) => {
            flyout.Closed -= onClosed;
            p.CloseRequested -= onCloseRequested!;
            tcs.TrySetResult(p.Confirmed);
        };
        onCloseRequested = (_, _) => flyout.Hide();

        flyout.Closed += onClosed;
        p.CloseRequested += onCloseRequested;
        // Focus is posted at Loaded priority so the text box is attached before it takes focus and
        // selects its text.
        flyout.Opened += (_, _) => Dispatcher.UIThread.Post(() => p.FocusInput(), DispatcherPriority.Loaded);
        flyout.ShowAt(anchor);

        return tcs.Task;
    }
}
