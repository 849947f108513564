/*
 * Turns a plan pin's stored golden signature into the flat record the scope chart draws from.
 * FromPin reads the pin's GoldenSignature and copies its voltage and current arrays, test voltage,
 * resistance and frequency into one value, so the chart never touches the plan model.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Projects a pin's stored golden signature + capture-time
/// generator settings into the <see cref="WelvalixScopePlot"/> shape
/// consumed by <see cref="WelvalixXYChart"/>. This lets the UI reuse
/// the existing scope rendering path (XY chart, cartesian axes,
/// drag-to-zoom, persistent peaks) without special-casing a
/// test-plan pin: read the plot out, hand it to WelvalixScopeView.
/// </summary>
public readonly record struct WelvalixScopeFromPin(
    bool     HasSignature,
    double[] Volts,
    double[] Currents,
    double   TestVoltageV,
    double   ResistanceOhms,
    double   FrequencyHz);

public static class WelvalixPinScopeProjection
{
    /// <summary>
    /// Build the chart input for a pin that already has a
    /// captured GoldenSignature. Pins without one return a
    /// "no data" projection; the UI shows the empty-state.
    /// The pin's frozen top-level test-voltage / resistance /
    /// frequency land in the footer even if the live generator
    /// is at a different setting.
    /// </summary>
    public static WelvalixScopeFromPin FromPin(WelvalixPlanPin? pin)
    {
        var sig = pin?.GoldenSignature;
        // A null pin or a pin with no golden both yield default. That leaves HasSignature false
        // and both arrays null, so readers check HasSignature before touching Volts or Currents.
        if (sig is null) return default;
        if (sig.V.Length == 0 || sig.I.Length == 0) return default;
        return new WelvalixScopeFromPin(
            HasSignature:   true,
            Volts:          sig.V,
            Currents:       sig.I,
            TestVoltageV:   sig.TestVoltageV,
            ResistanceOhms: sig.ResistanceOhms,
            FrequencyHz:    sig.FrequencyHz);
    }
}
