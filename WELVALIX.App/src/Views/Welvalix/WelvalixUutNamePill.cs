/*
 * Shows a monospaced "TEST" title and the loaded device-under-test file name for one instrument,
 * both grey when nothing is loaded. It renders once when built and again on each attach. While in
 * the visual tree it listens to the shared store's Changed event, ignores other instrument ids
 * (case-insensitively) and re-renders on matching ones. A separate record pairs an update choice
 * with a don't-ask-again flag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixUutNamePill : UserControl
{
    private readonly string _instrumentId;
    private readonly TextBlock _title;
    private readonly TextBlock _value;
    private Action<string>? _onUutChanged;

    public WelvalixUutNamePill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _title = new TextBlock
        {
            Text = "TEST", FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = DimBrush
        };
        _value = new TextBlock
        {
            FontSize = 11, FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = DimBrush
        };
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8
        };
        stack.Children.Add(_title);
        stack.Children.Add(_value);
        Padding = new Thickness(8, 0);
        Content = stack;

        AttachedToVisualTree += (_, _) => OnAttach();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
        Render();
    }

    private void OnAttach()
    {
        Render();
        // Repeated attaches would otherwise add a second handler; Unsubscribe nulls the field so
        // the next attach subscribes afresh.
        if (_onUutChanged is not null) return;
        _onUutChanged = (id) =>
        {
            if (!string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase)) return;
            // Render is queued onto the UI thread rather than run inline, because it sets control
            // properties.
            Avalonia.Threading.Dispatcher.UIThread.Post(Render);
        };
        WelvalixUutStore.Instance.Changed += _onUutChanged;
    }

    private void Unsubscribe()
    {
        if (_onUutChanged is null) return;
        // The same delegate instance that was added must be removed, which is why it is kept in a
        // field rather than recreated.
        WelvalixUutStore.Instance.Changed -= _onUutChanged;
        _onUutChanged = null;
    }

    private void Render()
    {
        var (file, path) = WelvalixUutStore.Instance.Get(_instrumentId);
        string text = WelvalixInfoStripNames.UutFile(path, file is not null);
        // Both a file and a name other than "(none)" are required, so a file whose name resolves
        // to "(none)" still shows dimmed.
        bool active = file is not null && text != "(none)";
        _value.Text = active ? text : "(none)";
        _value.Foreground = active ? ActiveBrush : DimBrush;
        _title.Foreground = active ? ActiveBrush : DimBrush;
    }

    private static readonly IBrush ActiveBrush = Brushes.White;
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"));
}

public readonly record struct WelvalixUutUpdateDecision(
    WelvalixUutUpdateChoice Choice,
    bool DontAskAgain = false);
