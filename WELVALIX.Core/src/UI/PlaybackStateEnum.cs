/*
 * Playback is stopped, playing or paused.
 */
namespace WELVALIX.Core.UI;

public enum PlaybackStateEnum { Stopped, Playing, Paused }
