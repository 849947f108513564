/*
 * Applies the sweep-completed run-state transition to a ButtonStateManager: Done becomes Idle, and
 * any other state is left as it is.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pure handler for the sweepCompleted bus message: when the run state machine
/// is in <see cref="RunState.Done"/> (enum value 2), reset it to
/// <see cref="RunState.Idle"/> (enum value 1). If the state is anything other
/// than Done, the handler is a no-op.
/// </summary>
/// <remarks>
/// Extracted as a separate stateless handler so the completion path stays
/// minimal: the caller only has to hand the state machine to this handler.
/// The one-line Done->Idle decision lives here (REQUIREMENTS §A.5 run
/// button states).
/// </remarks>
public static class SweepCompletedRunReset
{
    /// <summary>
    /// Applies the sweepCompleted terminal transition: Done -> Idle.
    /// All other states pass through unchanged.
    /// </summary>
    public static void Handle(ButtonStateManager bsm)
    {
        // The run state is read and written as an int here, so the RunState members are cast on
        // both sides of the comparison and the set.
        if (bsm.GetRunState() == (int)RunState.Done)
        {
            bsm.SetRunState((int)RunState.Idle);
        }
    }
}
