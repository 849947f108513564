/*
 * Wraps a WelvalixPlot in three overlay buttons and keeps their look in step with the chart's
 * state. ZOOM toggles ZoomMode, BACK calls ZoomReset, and Aa steps through a fixed table of
 * text-size multipliers. Hosts that change zoom in code must call UpdateZoomState. They can
 * restore a saved size with SetTextSizeMode, which raises no TextSizeCycled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Media;

namespace WELVALIX.App.Controls;

/// <summary>
///     Reusable strip-chart panel: a dark plot with embedded zoom
///     buttons (ZOOM/BACK) and a text-size cycle button (Aa).
///     Hosts an <see cref="WelvalixPlot" />.
/// </summary>
public partial class StripChartPanel : UserControl
{
    /// <summary>
    /// These are the multipliers given to the chart's TextSizeMultiplier, and TextSizeLabels names
    /// them in the same order, so index 0 is XS at 0.82 and index 3 is L at 1.36.
    /// </summary>
    private static readonly double[] TextSizes      = [0.82, 1.00, 1.18, 1.36];
    private static readonly string[] TextSizeLabels = ["XS", "S", "M", "L"];
    private int _textSizeIndex;

    public StripChartPanel()
    {
        InitializeComponent();

        ZoomBtn.Click += (s, e) =>
        {
            MainChart.ZoomMode = !MainChart.ZoomMode;
            ZoomBtn.Foreground = MainChart.ZoomMode ? new SolidColorBrush(Color.Parse("#FFFF00")) : new SolidColorBrush(Color.Parse("#AAAAAA")); // yellow when on

            // BACK is shown only while the chart reports itself zoomed after the toggle.
            ZoomBackBtn.IsVisible = MainChart.IsZoomed;
        };

        ZoomBackBtn.Click += (s, e) =>
        {
            MainChart.ZoomReset();
            ZoomBackBtn.IsVisible = MainChart.IsZoomed;
        };

        TextSizeBtn.Click += (s, e) =>
        {
            // The index wraps around: from L at index 3, (3 + 1) % 4 gives 0, which is XS again.
            _textSizeIndex = (_textSizeIndex + 1) % TextSizes.Length;
            MainChart.TextSizeMultiplier = TextSizes[_textSizeIndex];
            TextSizeCycled?.Invoke(this, EventArgs.Empty);
        };

        ToolTip.SetTip(ZoomBtn, "Box zoom: draw a rectangle to zoom in");
        ToolTip.SetTip(TextSizeBtn, "Cycle graph text size (XS/S/M/L)");
    }

    /// <summary>Fired after the Aa button cycles the text size.</summary>
    public event EventHandler? TextSizeCycled;

    /// <summary>Exposes the inner WelvalixPlot control for fine-grained interaction.</summary>
    public WelvalixPlot Chart => MainChart;

    /// <summary>
    ///     Syncs BACK-button visibility with chart zoom state. Called by the host
    ///     after programmatic zoom changes.
    /// </summary>
    public void UpdateZoomState()
    {
        ZoomBackBtn.IsVisible = MainChart.IsZoomed;
    }

    /// <summary>
    ///     Sets the Aa button to a specific text size index without firing TextSizeCycled.
    ///     0=XS, 1=S, 2=M, 3=L.
    /// </summary>
    public void SetTextSizeMode(int mode)
    {
        // Out-of-range modes are clamped rather than rejected, so 7 selects L and -1 selects XS.
        _textSizeIndex = Math.Clamp(mode, 0, TextSizes.Length - 1);
        MainChart.TextSizeMultiplier = TextSizes[_textSizeIndex];
    }
}
