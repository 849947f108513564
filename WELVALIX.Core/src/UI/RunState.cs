/*
 * The run button's state as ButtonStateManager keeps it (an int): 1 is idle, 2 is done.
 */
namespace WELVALIX.Core.UI;

public enum RunState { Idle = 1, Done = 2 }
