/*
 * Holds the test settings, the variant and the test-point status. Each setting's number is its
 * physical quantity.
 */
namespace WELVALIX.Instrument.Models;

public enum WelvalixMode
{
    Basic = 0,
    BasicAuto = 1,
    Advanced = 2,
}

/// <summary>Source resistance in ohms.</summary>
public enum WelvalixResistance
{
    /// <summary>
    /// The number is ohms, so (int)WelvalixResistance.R1K is 1000.
    /// </summary>
    R50 = 50,
    R100 = 100,
    R200 = 200,
    R500 = 500,
    R1K = 1000,
    R2K = 2000,
    R5K = 5000,
    R10K = 10000,
}

/// <summary>Test frequency in hertz.</summary>
public enum WelvalixTestFrequency
{
    Hz10 = 10,
    Hz20 = 20,
    Hz50 = 50,
    Hz100 = 100,
    Hz200 = 200,
    Hz500 = 500,
    Hz1000 = 1000,
}

/// <summary>Test voltage in millivolts.</summary>
public enum WelvalixTestVoltage
{
    /// <summary>
    /// The number is millivolts, so V7_5 is 7500, which divided by 1000 gives 7.5 V.
    /// </summary>
    V0_2 = 200,
    V0_4 = 400,
    V0_6 = 600,
    V0_8 = 800,
    V1 = 1000,
    V2 = 2000,
    V3 = 3000,
    V4 = 4000,
    V5 = 5000,
    V7_5 = 7500,
    V10 = 10000,
    V15 = 15000,
    V20 = 20000,
}

public enum WelvalixVariant
{
    WELVALIX100 = 0,
    WELVALIX101A = 1,
    WELVALIX200 = 2,
    WELVALIX240 = 3,
    WELVALIX280 = 4,
}

/// <summary>
/// NoSignature is 3 and NoTest is 4, the reverse of WelvalixPlanPinStatus. Converting between the two
/// must go by name, not by casting.
/// </summary>
public enum TestPointStatus
{
    Untested = 0,
    Good = 1,
    Bad = 2,
    NoSignature = 3,
    NoTest = 4,
}
