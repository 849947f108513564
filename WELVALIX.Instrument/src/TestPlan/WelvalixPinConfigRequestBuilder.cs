/*
 * Turns one pin's scope projection into instrument commands: either none, or exactly voltage,
 * resistance and frequency in that order.
 */
using System.Collections.Generic;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Builds the ordered list of instrument commands needed to configure the instrument
/// for a single WelvalixPlanPin.
/// </summary>
public static class WelvalixPinConfigRequestBuilder
{
    /// <summary>
    /// Returns the ordered list of instrument commands to configure for the given pin.
    /// Only produces commands when the pin has a usable signature.
    /// </summary>
    public static IReadOnlyList<WelvalixPinConfigRequest> RequestsForPin(WelvalixPlanPin pin)
    {
        var scope = WelvalixPinScopeProjection.FromPin(pin);
        // Pins without a signature get an empty array, never null, so callers can loop without
        // checks.
        if (!scope.HasSignature)
            return Array.Empty<WelvalixPinConfigRequest>();

        // Values pass through from the projection unchanged, and this array order is the command
        // order.
        return new[]
        {
            new WelvalixPinConfigRequest("setVoltage",    scope.TestVoltageV),
            new WelvalixPinConfigRequest("setResistance", scope.ResistanceOhms),
            new WelvalixPinConfigRequest("setFrequency",  scope.FrequencyHz),
        };
    }
}
