/*
 * Shows the plan, UUT file, serial and pin progress for one fixed instrument key in a labelled
 * four-row panel. Construction builds two columns, labels on the left and values in a bordered
 * field, then renders once. Attaching renders again and hooks one handler to both the plan and UUT
 * stores. Events for this key post Render to the UI thread, and detaching unhooks the handler.
 * Render always re-reads both stores, derives each row's text and colour, and rebuilds the PINS
 * row from WelvalixTestProgress.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Bottom-ribbon readout: PLAN / TEST / SN / PINS labels beside their values in one sunken
/// field. It re-renders whenever the plan or UUT store changes for this instrument. PINS
/// shows tested/total pins and the good / bad / left percentages.
/// </summary>
public sealed class WelvalixRibbonReadout : UserControl
{
    /// <summary>
    /// Fixed store key. Store events for any other instrument id are ignored, and the comparison
    /// ignores case.
    /// </summary>
    private const string Id = "welvalix";

    private readonly TextBlock _ept;
    private readonly TextBlock _uut;
    private readonly TextBlock _serial;
    private readonly TextBlock _pins;
    /// <summary>
    /// One delegate is shared by both stores; null means not subscribed.
    /// </summary>
    private Action<string>? _onChanged;

    /// <summary>New instrument-readout ribbon panel.</summary>
    public WelvalixRibbonReadout()
    {
        // Row order here must match the label order below, because the two stacks line up only by
        // position.
        _ept = Value();
        _uut = Value();
        // Only the serial row is bold.
        _serial = Value(bold: true);
        _pins = Value();

        var labels = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 2, 0, 2) };
        labels.Children.Add(Label("PLAN"));
        labels.Children.Add(Label("TEST"));
        labels.Children.Add(Label("SN"));
        labels.Children.Add(Label("PINS"));

        var values = new StackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center,
        };
        values.Children.Add(_ept);
        values.Children.Add(_uut);
        values.Children.Add(_serial);
        values.Children.Add(_pins);

        var field = new Border
        {
            Background = FieldBrush,
            BorderBrush = FieldEdge,
            BorderThickness = new Avalonia.Thickness(1.0),
            CornerRadius = new Avalonia.CornerRadius(4.0),
            Padding = new Avalonia.Thickness(6.0, 2.0),
            Child = values,
        };

        var panel = new Border
        {
            Background = PanelBrush,
            CornerRadius = new Avalonia.CornerRadius(4.0),
            Padding = new Avalonia.Thickness(8.0, 3.0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 8.0,
                Children =
                {
                    labels,
                    field,
                },
            },
        };
        Content = panel;
        VerticalAlignment = VerticalAlignment.Center;
        Margin = new Avalonia.Thickness(4.0, 0.0, 8.0, 0.0);

        AttachedToVisualTree += (_, _) => OnAttach();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
        // Gives the panel content before its first attach.
        Render();
    }

    /// <summary>
    /// Values start dim; Render sets the real brush.
    /// </summary>
    private static TextBlock Value(bool bold = false) => new()
    {
        FontSize = 11.0,
        FontFamily = new FontFamily("Consolas"),
        FontWeight = bold ? FontWeight.Bold : FontWeight.Normal,
        Foreground = DimBrush,
        VerticalAlignment = VerticalAlignment.Center,
    };

    // Field label: grey so the values read first.
    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 11.0,
        FontFamily = new FontFamily("Consolas"),
        FontWeight = FontWeight.SemiBold,
        Foreground = LabelBrush,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private void OnAttach()
    {
        // Refreshing on attach covers store changes raised while detached.
        Render();
        // Already hooked from a prior attach; returning keeps the handler from being added twice.
        if (_onChanged is not null)
        {
            return;
        }
        _onChanged = id =>
        {
            if (!string.Equals(id, Id, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Avalonia.Threading.Dispatcher.UIThread.Post(Render);
        };
        WelvalixPlanStore.Instance.Changed += _onChanged;
        WelvalixUutStore.Instance.Changed += _onChanged;
    }

    private void Unsubscribe()
    {
        // Nothing to remove when never attached or already detached.
        if (_onChanged is null)
        {
            return;
        }
        WelvalixPlanStore.Instance.Changed -= _onChanged;
        WelvalixUutStore.Instance.Changed -= _onChanged;
        _onChanged = null;
    }

    private void Render()
    {
        var (plan, path) = WelvalixPlanStore.Instance.Get(Id);
        var (uut, uutPath) = WelvalixUutStore.Instance.Get(Id);
        bool hasUut = uut is not null;
        _ept.Text = WelvalixInfoStripNames.PlanFile(path, uut?.PlanRef, hasUut);
        _uut.Text = WelvalixInfoStripNames.UutFile(uutPath, hasUut);
        // hasUut guarantees uut is non-null here; without a UUT the serial reads "-".
        _serial.Text = hasUut ? uut!.Serial : "-";
        // Either store holding something counts as loaded. This only chooses the wording of an
        // empty PINS row.
        bool loaded = plan is not null || hasUut;
        // A row dims exactly when its text is the "(none)" placeholder.
        _ept.Foreground = _ept.Text == "(none)" ? DimBrush : ValueBrush;
        _uut.Foreground = _uut.Text == "(none)" ? DimBrush : ValueBrush;
        _serial.Foreground = hasUut ? ValueBrush : DimBrush;
        // PINS: how many testable pins this test has and how they stand.
        var progress = WelvalixTestProgress.From(plan);
        // The runs are rebuilt from scratch on each render; without clearing they would pile up.
        _pins.Inlines!.Clear();
        // A total of zero or less stops here, so no percentage runs are built. If either store
        // holds something, the row reads "no testable pins"; with both empty it reads "no plan
        // open".
        if (progress.Total <= 0)
        {
            _pins.Inlines.Add(new Run(loaded ? "no testable pins" : "no plan open") { Foreground = DimBrush });
            return;
        }

        // Double trailing spaces separate the runs. For example, 3 of 10 tested gives "3/10  "
        // followed by each percentage.
        _pins.Inlines.Add(new Run($"{progress.Tested}/{progress.Total}  ") { Foreground = ValueBrush });
        _pins.Inlines.Add(new Run($"{Pct(progress.PercentGood)}% good  ") { Foreground = GoodBrush });
        _pins.Inlines.Add(new Run($"{Pct(progress.PercentBad)}% bad  ") { Foreground = BadBrush });
        _pins.Inlines.Add(new Run(Pct(progress.PercentRemaining) + "% left") { Foreground = LeftBrush });
    }

    /// <summary>
    /// Math.Round defaults to round-half-to-even, so 12.5 shows "12" and 13.5 shows "14". Invariant
    /// culture keeps the digits unlocalised.
    /// </summary>
    private static string Pct(double v) => Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    private static readonly IBrush PanelBrush = new SolidColorBrush(Color.Parse("#3A3A3A"));
    private static readonly IBrush FieldBrush = new SolidColorBrush(Color.Parse("#1A1A1A"));
    private static readonly IBrush FieldEdge = new SolidColorBrush(Color.Parse("#555555"));
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse("#757575"));
    private static readonly IBrush ValueBrush = Brushes.White;
    private static readonly IBrush DimBrush = new SolidColorBrush(Color.Parse("#666666"));
    private static readonly IBrush GoodBrush = new SolidColorBrush(Color.Parse("#00CC00"));
    private static readonly IBrush BadBrush = new SolidColorBrush(Color.Parse("#FF5555"));
    private static readonly IBrush LeftBrush = new SolidColorBrush(Color.Parse("#9A9A9A"));
}
