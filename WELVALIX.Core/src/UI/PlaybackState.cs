/*
 * Tracks replay as a three-state machine (Stopped, Playing and Paused) plus a seek position and a
 * speed multiplier, and raises one event per actual change. Each handler checks the current state
 * first, so repeated or out-of-order calls, such as pausing while stopped, change nothing and fire
 * nothing. The state is set before its event fires, so handlers see the new state. Seeking and
 * speed changes work in any state, and stopping leaves the position where it was.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Observable state holder for replay playback. Widgets subscribe to the
/// events; the play/pause/stop handlers drive the transitions.
/// </summary>
public sealed class PlaybackState
{
    public const double MinSpeed = 0.1;
    public const double MaxSpeed = 100.0;

    public PlaybackStateEnum State { get; private set; }
    public bool IsStopped => State == PlaybackStateEnum.Stopped;
    public bool IsPlaying => State == PlaybackStateEnum.Playing;
    public bool IsPaused  => State == PlaybackStateEnum.Paused;

    /// <summary>Microseconds from session start.</summary>
    public long Position { get; private set; }

    /// <summary>
    /// Playback speed multiplier; updated through <see cref="SetSpeed"/> so
    /// the range invariant still holds.
    /// </summary>
    public double Speed { get; private set; } = 1.0;

    /// <summary>Fires when state transitions Stopped → Playing.</summary>
    public event Action? Started;

    /// <summary>Fires when state transitions Playing → Paused.</summary>
    public event Action? Paused;

    /// <summary>Fires when state transitions Paused → Playing.</summary>
    public event Action? Resumed;

    /// <summary>Fires when playback is stopped from Playing or Paused.</summary>
    public event Action? Stopped;

    /// <summary>Fires after each SeekTo() applies, with the new microsecond position.</summary>
    public event Action<long>? PositionChanged;

    /// <summary>Fires after each SetSpeed() applies, with the new multiplier.</summary>
    public event Action<double>? SpeedChanged;

    /// <summary>
    /// Start playback from Stopped, or resume from Paused.
    /// No-op when already playing.
    /// </summary>
    public void OnPlay()
    {
        // Playing matches no case and falls through the switch, so a second play press fires
        // neither Started nor Resumed.
        switch (State)
        {
            case PlaybackStateEnum.Stopped:
                State = PlaybackStateEnum.Playing;
                Started?.Invoke();
                break;
            case PlaybackStateEnum.Paused:
                State = PlaybackStateEnum.Playing;
                Resumed?.Invoke();
                break;
        }
    }

    public void OnPause()
    {
        // Only Playing can pause; pausing while stopped or already paused is ignored.
        if (State != PlaybackStateEnum.Playing) return;
        State = PlaybackStateEnum.Paused;
        Paused?.Invoke();
    }

    public void OnStop()
    {
        // Stop is accepted from both Playing and Paused, and the single Stopped event does not
        // tell handlers which one it came from.
        if (State == PlaybackStateEnum.Stopped) return;
        State = PlaybackStateEnum.Stopped;
        Stopped?.Invoke();
    }

    /// <summary>
    /// Jump to an absolute time. Position is clamped to &ge; 0. No-ops if
    /// the position is unchanged so we don't spam <see cref="PositionChanged"/>.
    /// </summary>
    public void SeekTo(long position)
    {
        // Only the lower bound is enforced here. A request of -500 becomes 0, and if the position
        // is already 0 no event fires.
        var clamped = position < 0 ? 0L : position;
        if (clamped == Position) return;
        Position = clamped;
        PositionChanged?.Invoke(clamped);
    }

    /// <summary>
    /// Adjust the playback-speed multiplier. Range-clamped to
    /// [<see cref="MinSpeed"/>, <see cref="MaxSpeed"/>] — non-positive
    /// or out-of-range values snap to the bound rather than throwing.
    /// </summary>
    public void SetSpeed(double speed)
    {
        // For example, 250 becomes 100 and 0 becomes 0.1; setting 1.0 while already at 1.0 returns
        // before SpeedChanged.
        var clamped = speed < MinSpeed ? MinSpeed : speed > MaxSpeed ? MaxSpeed : speed;
        if (clamped == Speed) return;
        Speed = clamped;
        SpeedChanged?.Invoke(clamped);
    }
}
