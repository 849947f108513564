/*
 * Converts between a pixel X on the scrubber bar and a session time in microseconds, mapping 0 to
 * 0 and the bar width to the session duration, with clamping at both ends.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pixel ↔ µs helpers for the scrubber thumb drag and click-to-jump.
/// Both directions use the same proportional mapping.
/// </summary>
public static class PlaybackScrubMath
{
    /// <summary>
    /// Convert a pointer's X (in scrubber-local pixel coordinates) to an
    /// absolute session time in µs. Out-of-range X clamps to 0 / duration
    /// — the drag handler may produce slightly-out values during fast
    /// pointer moves.
    /// </summary>
    public static long PixelToTime(double pixelX, double widthPx, long durationMicroseconds)
    {
        // A zero or negative width or duration leaves no usable scale, so the result is 0 instead
        // of a division by zero or a negative time.
        if (durationMicroseconds <= 0 || widthPx <= 0) return 0;
        if (pixelX <= 0) return 0;
        if (pixelX >= widthPx) return durationMicroseconds;
        // For example, X 50 on a 200-pixel bar over 10,000,000 µs gives 2,500,000; the cast
        // truncates toward zero.
        return (long)(pixelX / widthPx * durationMicroseconds);
    }

    /// <summary>
    /// Inverse of <see cref="PixelToTime"/>: thumb X for a given session
    /// time. <c>time=0</c> → 0; <c>time=duration</c> → <paramref name="widthPx"/>.
    /// </summary>
    public static double TimeToPixel(long timeMicroseconds, double widthPx, long durationMicroseconds)
    {
        if (durationMicroseconds <= 0 || widthPx <= 0) return 0;
        if (timeMicroseconds <= 0) return 0;
        if (timeMicroseconds >= durationMicroseconds) return widthPx;
        // The cast to double comes before the division; with long operands the quotient would
        // truncate to 0 for every time inside the range.
        return (double)timeMicroseconds / durationMicroseconds * widthPx;
    }
}
