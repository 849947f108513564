/*
 * Action for an elapsed clock: no change, restart, stop or start.
 */
namespace WELVALIX.Core.UI;

public enum ElapsedClockAction { NoChange, Restart, Stop, Start }
