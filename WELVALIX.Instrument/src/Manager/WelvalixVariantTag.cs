/*
 * Lists the WELVALIX variants, with the same names and values as WelvalixVariant.
 */
namespace WELVALIX.Instrument.Manager;

public enum WelvalixVariantTag
{
    WELVALIX100 = 0,
    WELVALIX101A = 1,
    WELVALIX200 = 2,
    WELVALIX240 = 3,
    WELVALIX280 = 4,
}
