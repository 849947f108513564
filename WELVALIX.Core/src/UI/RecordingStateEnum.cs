/*
 * UI recording state: idle, recording or paused.
 */
namespace WELVALIX.Core.UI;

public enum RecordingStateEnum { Idle, Recording, Paused }
