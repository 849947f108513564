/*
 * Maps a normalised slider position to a playback speed and back on a logarithmic scale, so equal
 * slider moves multiply the speed by equal factors.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure conversion + clamp helpers for the replay speed slider.
/// Slider position is normalized to <c>[0,1]</c>; speed is the
/// playback multiplier range <c>[0.1, 100]</c>.
///
/// <para>
/// Mapping is exponential — slow end has fine resolution, fast end
/// covers a wide range.
/// </para>
///
/// <para>
/// <b>Why exponential:</b> 0.1 * exp(ln(1000) * t) for t in [0,1] gives a
/// smooth monotonic curve from 0.1 to 100.
/// </para>
/// </summary>
public static class PlaybackSliderMath
{
    private const double MinSpeedVal = 0.1;
    private const double MaxSpeedVal = 100.0;
    /// <summary>
    /// SpeedRatio must equal MaxSpeedVal / MinSpeedVal so the curve's ends meet the clamps. These
    /// bounds match PlaybackState.MinSpeed and MaxSpeed, so a slider speed falls inside SetSpeed's
    /// range.
    /// </summary>
    private const double SpeedRatio  = 1000.0;   // MaxSpeedVal / MinSpeedVal

    /// <summary>
    /// Convert slider position to playback speed multiplier.
    /// Position outside [0,1] clamps. The exponential mapping is
    /// playback_speed = MinSpeed * SpeedRatio^position; so position=0 → 0.1x,
    /// position=1 → 100x, position=0.5 → ~3.16x (geometric mean).
    /// </summary>
    public static double PositionToSpeed(double position)
    {
        if (position <= 0.0) return MinSpeedVal;
        if (position >= 1.0) return MaxSpeedVal;
        // Use log-linear interpolation: log(speed) = log(min) + position*(log(max)-log(min))
        return MinSpeedVal * Math.Pow(SpeedRatio, position);
    }

    /// <summary>
    /// Convert playback speed multiplier to slider position.
    /// Speed &le; 0.1 → 0; speed &ge; 100 → 1. Inverse of PositionToSpeed.
    /// </summary>
    public static double SpeedToPosition(double speed)
    {
        if (speed <= MinSpeedVal) return 0.0;
        if (speed >= MaxSpeedVal) return 1.0;
        // For speed 1.0 this is log(10) / log(1000) = 1/3, and PositionToSpeed(1/3) gives back
        // 1.0, so the two methods round-trip inside the open range.
        return Math.Log(speed / MinSpeedVal) / Math.Log(SpeedRatio);
    }
}
