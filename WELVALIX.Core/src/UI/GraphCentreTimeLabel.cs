/*
 * Formats elapsed run seconds as an hours:minutes:seconds label for graph controls.
 */
namespace WELVALIX.Core.UI;

using System;

/// <summary>Pure presentation logic shared by interactive graph WPF and GTK controls.</summary>
public static class GraphCentreTimeLabel
{
    /// <summary>HH:MM:SS elapsed since run start (rounded toward zero).</summary>
    public static string FormatElapsed(double seconds)
    {
        if (double.IsNaN(seconds) || seconds < 0)
            seconds = 0;
        var ts = TimeSpan.FromSeconds(seconds);
        // Hours come from TotalHours, so runs longer than a day keep counting; for example, 90061
        // s gives "25:01:01". NaN and negative inputs show 00:00:00.
        return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}";
    }
}
