/*
 * Transport mode is either live or playback.
 */
namespace WELVALIX.Core.UI;

public enum TransportMode { Live, Playback }
