/*
 * Shows one instrument's test-plan name in a top-bar pill, or a dimmed "(none)" when nothing
 * applies. The constructor builds a label and value pair and renders once. Attaching to the visual
 * tree renders again and hooks one handler to both the plan store and the UUT store; detaching
 * removes it. Each store event naming this instrument posts Render to the UI thread, where Render
 * re-reads both stores and recomputes the text and colours.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Top-bar pill showing the open test-plan filename for one instrument. It re-renders
/// whenever that instrument's plan or UUT changes.
/// </summary>
public sealed class WelvalixPlanNamePill : UserControl
{
    /// <summary>
    /// Key compared case-insensitively against the instrumentId that store events carry.
    /// </summary>
    private readonly string _instrumentId;
    private readonly TextBlock _title;
    private readonly TextBlock _value;
    private Action<string>? _onPlanChanged;
    /// <summary>
    /// Holds the same delegate as _onPlanChanged so Unsubscribe can detach it from the UUT store on
    /// its own.
    /// </summary>
    private Action<string>? _onUutChanged;

    /// <param name="instrumentId">The TEST this pill addresses (per-instrument ribbon).</param>
    public WelvalixPlanNamePill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _title = new TextBlock
        {
            Text = "PLAN",
            FontSize = 11.0,
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = DimBrush,
        };
        _value = new TextBlock
        {
            FontSize = 11.0,
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = DimBrush,
        };
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8.0,
        };
        stack.Children.Add(_title);
        stack.Children.Add(_value);
        Padding = new Thickness(8.0, 0.0);
        Content = stack;

        // Subscriptions follow the visual tree, so a detached pill holds no store handlers.
        // Re-attaching subscribes again because Unsubscribe nulls both fields.
        AttachedToVisualTree += (_, _) => OnAttach();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
        // Initial render gives the pill its text before it is ever attached.
        Render();
    }

    private void OnAttach()
    {
        // Re-read on every attach, because changes raised while detached were not heard.
        Render();
        // Already subscribed from an earlier attach with no detach in between; returning here
        // avoids adding the handler twice.
        if (_onPlanChanged is not null)
        {
            return;
        }
        _onPlanChanged = (id) =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Store events fire on the caller's thread, so the TextBlock update is posted to the
            // UI thread instead of running inline.
            Dispatcher.UIThread.Post(Render);
        };
        WelvalixPlanStore.Instance.Changed += _onPlanChanged;
        // The pill's fallback (when the loaded .ept names no plugplan file) is
        // the paired .tst's PlanRef. Re-render when that .tst changes too.
        _onUutChanged = _onPlanChanged;
        WelvalixUutStore.Instance.Changed += _onUutChanged;
    }

    private void Unsubscribe()
    {
        if (_onPlanChanged is not null)
        {
            WelvalixPlanStore.Instance.Changed -= _onPlanChanged;
            _onPlanChanged = null;
        }
        if (_onUutChanged is not null)
        {
            WelvalixUutStore.Instance.Changed -= _onUutChanged;
            _onUutChanged = null;
        }
    }

    private void Render()
    {
        var (plan, srcPath) = WelvalixPlanStore.Instance.Get(_instrumentId);
        var (uut, _) = WelvalixUutStore.Instance.Get(_instrumentId);
        // Fallback chain: loaded plan file → paired .tst's PlanRef → (none).
        string planName = WelvalixInfoStripNames.PlanFile(srcPath, uut?.PlanRef, uut is not null);
        // Show "(none)" unless a plan is loaded and something names it.
        bool hasPlan = plan is not null && planName != "(none)";
        // Title and value take the same brush choice, so both brighten or dim together.
        _value.Text = hasPlan ? planName : "(none)";
        _value.Foreground = hasPlan ? ActiveBrush : DimBrush;
        _title.Foreground = hasPlan ? ActiveBrush : DimBrush;
    }

    private static readonly IBrush ActiveBrush = Brushes.White;
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"));
}
