/*
 * Builds a small popup with two steppers that walk fixed decade ladders for the lower and upper
 * bounds of a logarithmic axis. Each stepper keeps an index into its ladder and clamps it at the
 * ends. It then refreshes its label and sends the new value to the caller's callback under a fixed
 * parameter name. Index 0 of the upper ladder means automatic and is sent as the string "AUTO".
 * The flyout is built once, so both indices carry over between openings.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using WELVALIX.App.Controls;
using WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.App.Views;

/// <summary>
/// Small flyout popup for a log-scale axis. Shows two IncDecs:
///   LO  : fixed decade ladder 1e-14..1e-3 (12 rungs)
///   HI  : ladder 1e-13..1e-2 (12 rungs) + an initial "AUTO" sentinel
///
/// Opened programmatically via <see cref="ShowAt(Control)"/>.
/// Each change is published through the supplied callback as
/// "yAxis.setLogLower" / "yAxis.setLogUpper".
/// </summary>
public sealed class LogBoundsFlyout
{
    /// <summary>
    /// Lower bounds, one per decade; valid indices are 0 through 11.
    /// </summary>
    private static readonly double[] _lowerLadder =
    {
        1e-14, 1e-13, 1e-12, 1e-11, 1e-10, 1e-9, 1e-8, 1e-7, 1e-6, 1e-5, 1e-4, 1e-3,
    };

    /// <summary>
    /// Thirteen entries: null at index 0 stands for the automatic upper bound, then the decades
    /// 1e-13 through 1e-2.
    /// </summary>
    private static readonly double?[] _upperLadder =
    {
        null, 1e-13, 1e-12, 1e-11, 1e-10, 1e-9, 1e-8, 1e-7, 1e-6, 1e-5, 1e-4, 1e-3, 1e-2,
    };

    /// <summary>
    /// Starts at 0, so the upper bound opens as AUTO.
    /// </summary>
    private int _upperIdx;
    private int _lowerIdx = 1; // default to 1e-13
    /// <summary>
    /// Receives a parameter name and either a double or the string "AUTO".
    /// </summary>
    private readonly Action<string, object?> _onParameter;
    private readonly Flyout _flyout;

    public LogBoundsFlyout(Action<string, object?> onParameter)
    {
        _onParameter = onParameter;
        var lowerCtl = new IncDecControl
        {
            Label = "Lower",
            Value = FormatLower(_lowerLadder[_lowerIdx]),
            Compact = true,
            ShowSteppers = true,
        };
        lowerCtl.Incremented += (_, _) =>
        {
            // At the top rung the index stays put, but the same value is still shown and published
            // again. For example, at index 11 (1e-3), an increment re-sends 1e-3.
            if (_lowerIdx < _lowerLadder.Length - 1) _lowerIdx++;
            lowerCtl.Value = FormatLower(_lowerLadder[_lowerIdx]);
            // Construction publishes nothing; the caller hears about a bound only after the first
            // step.
            _onParameter("yAxis.setLogLower", _lowerLadder[_lowerIdx]);
        };
        lowerCtl.Decremented += (_, _) =>
        {
            // Stops at index 0 (1e-14) and re-sends it on further decrements.
            if (_lowerIdx > 0) _lowerIdx--;
            lowerCtl.Value = FormatLower(_lowerLadder[_lowerIdx]);
            _onParameter("yAxis.setLogLower", _lowerLadder[_lowerIdx]);
        };

        var upperCtl = new IncDecControl
        {
            Label = "Upper",
            Value = FormatUpper(_upperLadder[_upperIdx]),
            Compact = true,
            ShowSteppers = true,
        };
        upperCtl.Incremented += (_, _) =>
        {
            // From AUTO (index 0), one increment moves to index 1 and publishes 1e-13 as a number.
            if (_upperIdx < _upperLadder.Length - 1) _upperIdx++;
            upperCtl.Value = FormatUpper(_upperLadder[_upperIdx]);
            PublishUpper(_upperLadder[_upperIdx]);
        };
        upperCtl.Decremented += (_, _) =>
        {
            // Stepping down from index 1 returns to index 0, which publishes "AUTO".
            if (_upperIdx > 0) _upperIdx--;
            upperCtl.Value = FormatUpper(_upperLadder[_upperIdx]);
            PublishUpper(_upperLadder[_upperIdx]);
        };

        var body = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 6,
            Margin = new Thickness(8),
            Children =
            {
                new TextBlock
                {
                    Text = "LOG bounds",
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                lowerCtl,
                upperCtl,
            },
        };

        // Bottom placement opens the popup below the anchor passed to ShowAt.
        _flyout = new Flyout
        {
            Content = body,
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard,
        };
    }

    /// <summary>Show the flyout relative to a visual.</summary>
    public void ShowAt(Control anchor) => _flyout.ShowAt(anchor);

    /// <summary>
    /// The callback value's type depends on the rung: a string for the automatic entry, a double
    /// otherwise.
    /// </summary>
    private void PublishUpper(double? upper)
    {
        if (upper is null) _onParameter("yAxis.setLogUpper", "AUTO");
        else _onParameter("yAxis.setLogUpper", upper.Value);
    }

    private static string FormatLower(double v)
    {
        return AxisConfig.FormatAutoUnit(v, "A");
    }

    /// <summary>
    /// A null rung shows the same "AUTO" text that PublishUpper sends, so the label and the
    /// published value agree.
    /// </summary>
    private static string FormatUpper(double? v) =>
        v is null ? "AUTO" : AxisConfig.FormatAutoUnit(v.Value, "A");
}
