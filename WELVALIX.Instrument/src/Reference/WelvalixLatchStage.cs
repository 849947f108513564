/*
 * Gives the steps of a latch-and-track capture and tells which reading the latch currently holds.
 */
namespace WELVALIX.Instrument.Reference;

/// <summary>
/// The stages of the latch-and-track capture: the first stable reading is the Golden
/// latch, then the Dut reading is tracked against it.
/// </summary>
public enum WelvalixLatchStage
{
    /// <summary>No capture in progress.</summary>
    Unlatched = 0,

    /// <summary>Waiting for the first stable reading to take as the Golden latch.</summary>
    WaitingGolden = 1,

    /// <summary>Tracking the Dut reading against the latch.</summary>
    Tracking = 2,
}

/// <summary>
/// Which reading the current latch holds.
/// </summary>
public enum WelvalixLatchCapture
{
    /// <summary>
    /// No reading is latched.
    /// </summary>
    None = 0,
    Golden = 1,
    Dut = 2,
}
