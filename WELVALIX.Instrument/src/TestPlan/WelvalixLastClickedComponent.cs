/*
 * Updates a remembered component uid after a click, taking it either from a hit component or from
 * the owner of a hit pin. Otherwise it hands back the caller's value, so the remembered choice
 * survives clicks that hit neither.
 */
namespace WELVALIX.Instrument.TestPlan;

using System.Linq;

/// <summary>
/// "Last-clicked component" resolution for the Create
/// Footprint combo's current-index cursor.
///
/// Returns the component uid the canvas's last primary-button LeftUp landed
/// on — either the component directly hit-tested by a <c>Component</c>-layer
/// selection, or the parent component of a pin hit-tested by the
/// <c>Pin</c>-layer resolver.
///
/// If neither a component nor a resolvable pin was last clicked, the caller's
/// current value is returned UNCHANGED — the combo retains its current index and
/// the existing two-step Edit semantics apply.
///
/// Free of WPF so the dotnet-test net8.0 cell can exercise both legs plus the
/// "leaves the cursor unchanged" branch headlessly.
/// </summary>
public static class WelvalixLastClickedComponent
{
    /// <summary>
    /// Resolve the component-hit leg: a clicked component becomes the new cursor;
    /// an empty <paramref name="componentUid"/> (no component hit) keeps
    /// <paramref name="current"/>.
    /// </summary>
    public static string OnComponentSelection(string? current, string? componentUid)
    {
        // Null and empty both count as no hit. The returned value can itself be null when current
        // is null.
        if (!string.IsNullOrEmpty(componentUid))
        {
            return componentUid;
        }
        return current;
    }

    /// <summary>
    /// Resolves the pin-hit leg: the hit pin's parent component via
    /// <paramref name="plan"/>. When the pin is unknown, has no parent, or the plan
    /// is null, <paramref name="current"/> is returned unchanged.
    /// </summary>
    public static string OnPinSelection(string? current, string? pinUid, WelvalixPlanFile? plan)
    {
        if (string.IsNullOrEmpty(pinUid))
        {
            return current;
        }

        // FirstOrDefault takes the first pin with that uid, so duplicate pin uids resolve to the
        // earliest one in plan.Pins. A pin that is not found, or has an empty ComponentUid, leaves
        // current in place.
        var parentUid = plan != null
            ? plan.Pins.FirstOrDefault(p => p.Uid == pinUid)?.ComponentUid
            : null;
        if (!string.IsNullOrEmpty(parentUid))
        {
            return parentUid;
        }
        return current;
    }
}
