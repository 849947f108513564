/*
 * Chooses a replay speed that plays a whole session within a short target time, kept inside
 * PlaybackState's speed bounds.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Default playback-speed computation for the Session Explorer's
/// <i>Quick View</i> click: speed equals session-duration divided by the
/// target wall-clock time (200 ms by default), then clamped into the
/// slider bounds (0.1x &rarr; 100x).
///
/// Pure functions only — the host passes the resulting <see cref="double"/>
/// to <c>PlaybackState.SetSpeed</c>.
/// </summary>
public static class QuickViewSpeed
{
    /// <summary>
    /// Default wall-clock target for a quick-view replay: 0.2 s.
    /// </summary>
    public const long DefaultTargetMicroseconds = 200_000;

    /// <summary>
    /// Compute the playback speed that finishes the session in roughly
    /// <paramref name="targetWallClockMicroseconds"/> of real time, clamped
    /// into the host's slider range. Zero / negative session duration is
    /// treated as 1x; a non-positive target yields the maximum speed.
    /// </summary>
    public static double Compute(long sessionDurationMicroseconds,
        long targetWallClockMicroseconds = DefaultTargetMicroseconds)
    {
        if (sessionDurationMicroseconds <= 0) return 1.0;
        if (targetWallClockMicroseconds <= 0) return PlaybackState.MaxSpeed;

        // For example, a 5-second session (5,000,000 µs) over the 200,000 µs default gives 25x. A
        // 60-second session gives 300, which is capped at 100x, so playback takes 0.6 s instead.
        var raw = (double)sessionDurationMicroseconds / targetWallClockMicroseconds;

        // A 10 ms session gives 0.05, which is raised to 0.1x, so playback takes 100 ms rather
        // than 200.
        if (raw < PlaybackState.MinSpeed) return PlaybackState.MinSpeed;
        if (raw > PlaybackState.MaxSpeed) return PlaybackState.MaxSpeed;
        return raw;
    }
}
