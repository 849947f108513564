/*
 * Shows "SN" with the serial of the current unit for one instrument, or a dimmed dash when the
 * store has no unit for it. On attach it re-renders and subscribes once to WelvalixUutStore changes,
 * filtered by instrument id ignoring case. Detach removes that handler, and a later attach
 * subscribes again. Change callbacks post Render to the UI thread rather than calling it directly.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixSerialPill : UserControl
{
    private static readonly IBrush ActiveBrush = Brushes.White;
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"));

    private readonly string _instrumentId;
    private readonly TextBlock _title;
    private readonly TextBlock _value;
    /// <summary>
    /// Non-null exactly while subscribed; keeping the delegate lets Unsubscribe remove the same
    /// instance that was added.
    /// </summary>
    private Action<string>? _onUutChanged;

    public WelvalixSerialPill(string instrumentId)
    {
        _instrumentId = instrumentId;

        _title = new TextBlock
        {
            Text = "SN",
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeight.SemiBold,
            Foreground = DimBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _value = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Consolas"),
            Foreground = DimBrush,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _title, _value },
        };
        Padding = new Avalonia.Thickness(8, 0);

        AttachedToVisualTree += (_, _) => OnAttach();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
        // Renders once up front so the pill shows a dash or a serial even before it is attached.
        Render();
    }

    private void OnAttach()
    {
        // Re-reads on attach because the unit may have changed while the control was detached and
        // unsubscribed.
        Render();
        // Prevents a second subscription if attach fires twice without a detach in between.
        if (_onUutChanged is not null)
            return;

        _onUutChanged = id =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase))
                return;

            Dispatcher.UIThread.Post(Render);
        };
        WelvalixUutStore.Instance.Changed += _onUutChanged;
    }

    private void Unsubscribe()
    {
        if (_onUutChanged is null)
            return;

        WelvalixUutStore.Instance.Changed -= _onUutChanged;
        _onUutChanged = null;
    }

    private void Render()
    {
        // The second tuple element is ignored; only whether a unit exists chooses between the
        // active and dim styles.
        var (uut, _) = WelvalixUutStore.Instance.Get(_instrumentId);
        if (uut is not null)
        {
            _value.Text = uut.Serial;
            _value.Foreground = ActiveBrush;
            _title.Foreground = ActiveBrush;
            return;
        }

        _value.Text = "-";
        _value.Foreground = DimBrush;
        _title.Foreground = DimBrush;
    }
}
