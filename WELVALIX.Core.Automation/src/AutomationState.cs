/*
 * Run lifecycle states that the automation engine steps through during one run.
 */
namespace WELVALIX.Core.Automation;

public enum AutomationState { Idle, Running, Paused, Aborted, Error, Done }
