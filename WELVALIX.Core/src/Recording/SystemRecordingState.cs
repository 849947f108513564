/*
 * Whole-system recording state: idle, recording or paused.
 */
namespace WELVALIX.Core.Recording;

public enum SystemRecordingState { Idle, Recording, Paused }
