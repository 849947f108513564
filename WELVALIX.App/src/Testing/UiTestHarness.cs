/*
 * Drives the live main window for the scripted UI checks in UiTestSuite: finds controls by name or
 * tag, clicks them, waits, asserts label text, sets ring and placement states through the window's
 * ButtonStateManager and saves screenshots. Every assertion counts as a pass or a fail; FailCount
 * decides the --uitest exit code. Cancel stops every later step from acting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WELVALIX.App.Views;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Testing;

public sealed class UiTestHarness
{
    private readonly MainWindow _window;
    private int _passCount;

    public UiTestHarness(MainWindow window)
    {
        _window = window;
    }

    public int FailCount { get; private set; }
    public bool IsCancelled { get; private set; }

    /// <summary>Screenshots go to uitest/ beside the executable.</summary>
    public string CaptureDir { get; } = Path.Combine(AppContext.BaseDirectory, "uitest");

    public void Cancel() => IsCancelled = true;

    public void PrintSummary()
        => Console.WriteLine($"[TEST] Summary: {_passCount} passed, {FailCount} failed{(IsCancelled ? " (cancelled)" : "")}");

    public async Task Wait(int ms, string why)
    {
        if (IsCancelled) return;
        Console.WriteLine($"[TEST] wait {ms} ms: {why}");
        await Task.Delay(ms);
    }

    public Task AssertText(string name, string expected, string label)
        => Check(name, label, text => text == expected, $"'{expected}'");

    public Task AssertTextContains(string name, string expected, string label)
        => Check(name, label, text => text.Contains(expected, StringComparison.Ordinal), $"text containing '{expected}'");

    public Task ClickControl(string name, string label)
        => OnUi(label, () => Click(Find(c => c.Name == name), name));

    public Task ClickControlByTag(string tag, string label)
        => OnUi(label, () => Click(Find(c => c is Button b && Equals(b.Tag, tag)), "tag " + tag));

    public Task RightClickControl(string name, string label) => OnUi(label, () =>
    {
        var c = Find(x => x.Name == name) ?? throw new InvalidOperationException($"no control '{name}'");
        if (c.ContextFlyout is { } flyout) flyout.ShowAt(c);
        else if (c.ContextMenu is { } menu) menu.Open(c);
        else throw new InvalidOperationException($"'{name}' has no context menu");
    });

    /// <summary>Clicks the ring control only when its state differs from <paramref name="on"/>;
    /// the ring's name is "SmorgDut_" + the DUT tag the ButtonStateManager keys it by.</summary>
    public Task EnsureRing(string name, bool on, string label) => OnUi(label, () =>
    {
        string key = name.StartsWith("SmorgDut_", StringComparison.Ordinal) ? name["SmorgDut_".Length..] : name;
        if (_window.ButtonState.GetRing(key) != on)
            Click(Find(c => c.Name == name), name);
    });

    public Task SetPlacement(string id, RibbonPlacement placement, string label)
        => OnUi(label, () => _window.ButtonState.SetPlacement(id, placement));

    public Task Capture(string pngName) => OnUi("capture " + pngName, () =>
    {
        var size = new PixelSize(Math.Max(1, (int)_window.Bounds.Width), Math.Max(1, (int)_window.Bounds.Height));
        using var bitmap = new RenderTargetBitmap(size);
        bitmap.Render(_window);
        Directory.CreateDirectory(CaptureDir);
        bitmap.Save(Path.Combine(CaptureDir, pngName));
    }, counts: false);

    private Task Check(string name, string label, Func<string, bool> ok, string wanted) => OnUi(label, () =>
    {
        var c = Find(x => x.Name == name) ?? throw new InvalidOperationException($"no control '{name}'");
        string text = TextOf(c);
        if (!ok(text)) throw new InvalidOperationException($"'{name}' shows '{text}', expected {wanted}");
    });

    /// <summary>Runs one step on the UI thread; a thrown exception is the step's failure.</summary>
    private async Task OnUi(string label, Action step, bool counts = true)
    {
        if (IsCancelled) return;
        try
        {
            await Dispatcher.UIThread.InvokeAsync(step);
            if (counts) _passCount++;
            Console.WriteLine($"[TEST] PASS {label}");
        }
        catch (Exception ex)
        {
            FailCount++;
            Console.WriteLine($"[TEST] FAIL {label}: {ex.Message}");
        }
    }

    private Control? Find(Func<Control, bool> match)
        => _window.GetLogicalDescendants().OfType<Control>().FirstOrDefault(match);

    private static void Click(Control? c, string what)
    {
        if (c is null) throw new InvalidOperationException($"no control {what}");
        switch (ControlAutomationPeer.CreatePeerForElement(c))
        {
            case IToggleProvider t: t.Toggle(); break;
            case IInvokeProvider b: b.Invoke(); break;
            default: throw new InvalidOperationException($"{what} is a {c.GetType().Name}, not a button");
        }
    }

    private static string TextOf(Control c) => c switch
    {
        TextBlock t => t.Text ?? "",
        TextBox t => t.Text ?? "",
        ContentControl { Content: string s } => s,
        ContentControl { Content: TextBlock t } => t.Text ?? "",
        _ => "",
    };
}
