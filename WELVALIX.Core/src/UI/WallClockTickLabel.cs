/*
 * Turns a microsecond Unix tick into HH:mm:ss and returns an empty string for non-finite values or
 * values outside the allowed millisecond range.
 */
using System;

namespace WELVALIX.Core.UI;

/// <summary>Format a tick position holding a Unix epoch in microseconds as a
///    wall-clock time-of-day label.</summary>
public static class WallClockTickLabel
{
    private const long MinUnixMillis = -62135596800000L;
    private const long MaxUnixMillis = 253402300799999L;

    /// <param name="wallMicros">Unix epoch in microseconds. Non-positive values
    ///    short-circuit to an empty label.</param>
    /// <param name="local">True for local time, false for UTC.</param>
    public static string Format(double wallMicros, bool local)
    {
        if (double.IsNaN(wallMicros) || double.IsInfinity(wallMicros) || wallMicros <= 0)
            return "";

        double millis = wallMicros / 1000.0;
        // These bounds keep values away from FromUnixTimeMilliseconds, which throws outside its
        // supported range.
        if (millis < MinUnixMillis || millis > MaxUnixMillis)
            return "";

        // The cast drops fractional milliseconds, and because no culture is given, the ":"
        // separator follows the current culture.
        var dto = DateTimeOffset.FromUnixTimeMilliseconds((long)millis);
        return local
            ? dto.LocalDateTime.ToString("HH:mm:ss")
            : dto.UtcDateTime.ToString("HH:mm:ss");
    }
}
