/*
 * Formats a pause length in one of three compact forms, dropping the smallest unit once a larger
 * one is shown.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Compact text for a pause length: seconds below a minute ("42s"),
/// minutes and seconds below an hour ("3m 05s"), hours and minutes above
/// ("2h 07m").
/// </summary>
public static class PauseLengthFormatter
{
    public static string Format(TimeSpan span)
    {
        // The cast truncates, so 59.9 seconds shows as 59s. 125 seconds gives "2m 05s" and 7620
        // gives "2h 07m". A negative span falls into the first branch, as in "-5s".
        long totalSeconds = (long)span.TotalSeconds;
        if (totalSeconds < 60)
        {
            return $"{totalSeconds}s";
        }

        if (totalSeconds < 3600)
        {
            long minutes = totalSeconds / 60;
            long seconds = totalSeconds % 60;
            return $"{minutes}m {seconds:D2}s";
        }

        long hours = totalSeconds / 3600;
        long remainingMinutes = totalSeconds % 3600 / 60;
        return $"{hours}h {remainingMinutes:D2}m";
    }
}
