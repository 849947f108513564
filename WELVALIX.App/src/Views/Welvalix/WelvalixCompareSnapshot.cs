/*
 * Builds an off-screen Avalonia visual tree and rasterises it to PNG bytes. The tree has a base
 * plot that draws only the grid and axes, two readout boxes, and a transparent overlay plot that
 * draws only the traces. Both plots share axis limits taken from the test voltage and the
 * resulting peak current. The component readouts come from WelvalixComponentEstimator, run over the DUT
 * samples. Any exception along the way yields null instead of an image.
 */
namespace WELVALIX.App.Views.Welvalix;

using WELVALIX.App.Controls;
using WELVALIX.Instrument.Reference;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.IO;

/// <summary>
/// Renders a 512 by 512 PNG of the golden and DUT traces in the live scope
/// styling, with the estimated component readouts in one corner box and the
/// test settings in another. Null when rendering fails (for example headless,
/// where the Avalonia render target can't be built).
/// </summary>
public static class WelvalixCompareSnapshot
{
    private const int Px = 512;
    private const double TextSize = 18;
    private static readonly IBrush TextBrush = new SolidColorBrush(Color.Parse("#CCCCCC"));
    private static readonly IBrush BoxBrush = new SolidColorBrush(Color.Parse("#C0000000"));

    public static byte[]? RenderPng(double[] goldenV, double[] goldenI, double[] dutV, double[] dutI,
        double testV, int rOhms, int freqHz)
    {
        try
        {
            // Peak current is the test voltage over the source resistance; for example testV 10
            // with rOhms 1000 gives 0.01, so Y spans ±0.01. A resistance of zero or less falls
            // back to ±1.0 and avoids a divide by zero.
            double iMax = rOhms > 0 ? testV / rOhms : 1.0;
            var scope = new WelvalixPlot
            {
                WatermarkImage = null, WatermarkPlusImage = null, ShowTitleBox = false
            };
            WelvalixScopeView.ConfigureScope(scope);
            // Set after ConfigureScope so this value wins over any it applied.
            scope.MinorGridlinesDashed = false;
            // Both axes are symmetric about zero: X covers the test voltage either way and Y the
            // matching current.
            scope.XMin = -testV;
            scope.XMax = testV;
            scope.YMin = -iMax;
            scope.YMax = iMax;

            // Estimated DUT component values and the test settings, in corner boxes.
            var dut = WelvalixComponentEstimator.Estimate(dutV, dutI, freqHz);
            // C and L show "-" when the estimate has no value for them; the last line names the
            // dominant kind.
            var compareEngTop = TextBox(
                $"R = {WelvalixBasicReadoutView.Eng(dut.ResistanceOhms, "Ω")}\nC = {(dut.CapacitanceFarads is double cap ? WelvalixBasicReadoutView.Eng(cap, "F") : "-")}\nL = {(dut.InductanceHenries is double ind ? WelvalixBasicReadoutView.Eng(ind, "H") : "-")}\n{KindLabel(dut.Dominant)}",
                HorizontalAlignment.Left, TextAlignment.Left);
            // TextBox fixes the vertical alignment to Bottom, so both boxes sit on the bottom
            // edge: the estimates on the left and these settings on the right.
            var compareEngBottom = TextBox(
                $"Vpk = {FormatVoltage(testV)}\nZ = {FormatResistance(rOhms)}\nf = {FormatFrequency(freqHz)}",
                HorizontalAlignment.Right, TextAlignment.Right);

            // A second plot carrying only the traces: transparent background,
            // grid, axes, and no crosshair so the base plot underneath reads through.
            var scopeOverlay = new WelvalixPlot
            {
                WatermarkImage = null, WatermarkPlusImage = null, ShowTitleBox = false
            };
            WelvalixScopeView.ConfigureScope(scopeOverlay);
            // These limits must match the base plot's exactly, or the traces would not line up
            // with the grid underneath.
            scopeOverlay.XMin = -testV;
            scopeOverlay.XMax = testV;
            scopeOverlay.YMin = -iMax;
            scopeOverlay.YMax = iMax;
            scopeOverlay.BackgroundColor = Colors.Transparent;
            scopeOverlay.MajorGridColor = Colors.Transparent;
            scopeOverlay.MinorGridColor = Colors.Transparent;
            scopeOverlay.AxisColor = Colors.Transparent;
            scopeOverlay.ShowCentreCrosshair = false;
            if (goldenV is { Length: >= 2 } && goldenI is not null && goldenV.Length == goldenI.Length)
                scopeOverlay.AddTrace(Closed(goldenV), Closed(goldenI),
                    WelvalixScopeView.GoldenTraceColour, 1.5f);
            if (dutV is { Length: >= 2 } && dutV.Length == dutI.Length)
                scopeOverlay.AddTrace(Closed(dutV), Closed(dutI),
                    WelvalixScopeView.DutTraceColour, 1.5f);

            // All children share the grid's single cell, and later children draw over earlier
            // ones, so the traces land on top of the readout boxes.
            var root = new Grid { Width = Px, Height = Px };
            root.Children.Add(scope);              // base: scope grid and axes
            root.Children.Add(compareEngTop);
            root.Children.Add(compareEngBottom);
            root.Children.Add(scopeOverlay);       // top: traces

            var size = new Size(Px, Px);
            // The tree is never attached to a window, so it is measured and arranged here by hand
            // to give the controls their size before rendering.
            root.Measure(size);
            root.Arrange(new Rect(size));
            // At 96 DPI one layout unit is one pixel, so the 512-unit layout fills the 512-pixel
            // bitmap exactly.
            using var bmp = new RenderTargetBitmap(new PixelSize(Px, Px), new Vector(96, 96));
            bmp.Render(root);
            using var ms = new MemoryStream();
            bmp.Save(ms);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a padded, rounded readout box; only the horizontal placement varies, and vertical is
    /// always Bottom.
    /// </summary>
    private static Border TextBox(string text, HorizontalAlignment h, TextAlignment align) => new()
    {
        Background = BoxBrush,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8, 4),
        HorizontalAlignment = h,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(4),
        Child = new TextBlock
        {
            Text = text,
            FontSize = TextSize,
            FontFamily = FontFamily.Default,
            FontWeight = FontWeight.Normal,
            Foreground = TextBrush,
            TextAlignment = align
        }
    };

    /// <summary>
    /// Any kind not listed here is labelled as a resistor.
    /// </summary>
    private static string KindLabel(WelvalixComponentKind kind) => kind switch
    {
        WelvalixComponentKind.Capacitive => "CAPACITOR",
        WelvalixComponentKind.Inductive => "INDUCTOR",
        WelvalixComponentKind.Open => "OPEN CIRCUIT",
        WelvalixComponentKind.Short => "SHORT",
        _ => "RESISTOR"
    };

    private static string FormatVoltage(double volts) =>
        $"{volts:0.###} V";

    /// <summary>
    /// From 1000 upward the value is shown in kΩ with up to three decimals, so 4700 gives "4.7 kΩ";
    /// below that it is whole ohms, so 470 gives "470 Ω".
    /// </summary>
    private static string FormatResistance(int ohms) =>
        ohms >= 1000
            ? $"{ohms / 1000.0:0.###} kΩ"
            : $"{ohms} Ω";

    /// <summary>
    /// 1500 gives "1.5 kHz" and 50 gives "50 Hz".
    /// </summary>
    private static string FormatFrequency(int hz) =>
        hz >= 1000
            ? $"{hz / 1000.0:0.###} kHz"
            : $"{hz} Hz";

    /// <summary>
    /// Appends the first sample so the plotted loop is closed.
    /// </summary>
    private static double[] Closed(double[] a)
    {
        // For example [1, 2, 3] becomes [1, 2, 3, 1]. The callers here pass only arrays with at
        // least two samples, so a[0] exists.
        var closedArray = new double[a.Length + 1];
        Array.Copy(a, closedArray, a.Length);
        closedArray[^1] = a[0];
        return closedArray;
    }
}
