/*
 * Formats time for labels: elapsed seconds as minutes, seconds and milliseconds, and a start time
 * plus an offset as an HH:mm:ss clock string.
 */
using System;
using System.Globalization;

namespace WELVALIX.Core.UI;

public static class TimeFormatter
{
    public static string FormatElapsed(double seconds)
    {
        // Rounds to whole milliseconds: 75.4567 s gives 75457 ms and "01:15.457", and minutes do
        // not wrap at 60.
        int msTotal = (int)Math.Round(seconds * 1000.0);
        int m = msTotal / 60000;
        int s = (msTotal % 60000) / 1000;
        int ms = msTotal % 1000;
        return $"{m:D2}:{s:D2}.{ms:D3}";
    }
    public static string FormatLocal(DateTime startTime, double elapsedSeconds)
    {
        var t = startTime.AddSeconds(elapsedSeconds).ToLocalTime();
        return t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }
    public static string FormatUtc(DateTime startTime, double elapsedSeconds)
    {
        var t = startTime.AddSeconds(elapsedSeconds);
        return t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
