/*
 * Tracks whether the edit panel targets a pin, a component or nothing, and keeps the three
 * properties consistent: at most one of Pin and Component is non-null, and Target matches it. Each
 * setter replaces the whole selection rather than adding to it, so selecting a pin clears any
 * component and the reverse.
 */
namespace WELVALIX.Instrument.TestPlan;


/// <summary>
/// Pure state-machine for the Edit Selected Pin / Component panel's targeting.
/// Pin selection routes to <see cref="Target"/>=<see cref="WelvalixEditTarget.Pin"/>;
/// component selection routes to <see cref="Target"/>=
/// <see cref="WelvalixEditTarget.Component"/>; deselect to
/// <see cref="Target"/>=<see cref="WelvalixEditTarget.None"/>. Carried forward
/// unchanged per ADR_AF_0020 — the component-pick path reuses this
/// exact state-machine verbatim for shape:connector freeform, only the WPF
/// <see cref="WELVALIX.Instrument.WelvalixInstrumentCanvas"/> resolver picks up on a pin
/// vs. a component uid at the click point.
/// </summary>
public sealed class WelvalixEditPanelState
{
    /// <summary>What is currently selected, or <see cref="WelvalixEditTarget.None"/>.</summary>
    public WelvalixEditTarget Target { get; private set; }

    /// <summary>The selected pin when <see cref="Target"/> is
    /// <see cref="WelvalixEditTarget.Pin"/>; null otherwise.</summary>
    public WelvalixPlanPin Pin { get; private set; }

    /// <summary>The selected component when <see cref="Target"/> is
    /// <see cref="WelvalixEditTarget.Component"/>; null otherwise.</summary>
    public WelvalixPlanComponent Component { get; private set; }

    /// <summary>
    /// A null pin acts as a deselect and clears all three properties, so callers can pass an empty
    /// hit-test result straight in.
    /// </summary>
    public void SetPin(WelvalixPlanPin pin)
    {
        if (pin == null)
        {
            Target = WelvalixEditTarget.None;
            Pin = null;
            Component = null;
            return;
        }
        Target = WelvalixEditTarget.Pin;
        Pin = pin;
        Component = null;
    }

    /// <summary>
    /// Mirrors SetPin: a null component clears the selection, otherwise the component replaces any
    /// selected pin.
    /// </summary>
    public void SetComponent(WelvalixPlanComponent component)
    {
        if (component == null)
        {
            Target = WelvalixEditTarget.None;
            Pin = null;
            Component = null;
            return;
        }
        Target = WelvalixEditTarget.Component;
        Component = component;
        Pin = null;
    }
}

/// <summary>Selection-target discriminator for the Edit Selected Pin / Component panel.</summary>
public enum WelvalixEditTarget
{
    /// <summary>No selection.</summary>
    None,

    /// <summary>A single pin is selected.</summary>
    Pin,

    /// <summary>A single component is selected.</summary>
    Component,
}
