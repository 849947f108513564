/*
 * Builds what the domain picker should show: the components acting as Common plates and which one
 * to preselect. A component counts as a domain when at least one pin of Kind Common belongs to it.
 * Selecting a Common component, having no plan, or having no such components all hide the picker.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The add-pin tool's domain-picker model
/// ([WELVALIX.INTERACTION-PALETTE.001]):
/// domain switching is a Common-plate operation via this picker, nothing else.
/// </summary>
/// <param name="Visible">Shown only while at least one Common component exists and
/// the selected component is not itself a Common component.</param>
/// <param name="Domains">(Uid, Name) of each Common component, sorted by Name
/// (ordinal, deterministic), document order as tie-break.</param>
/// <param name="Current">Uid of the domain to preselect. Null when hidden.</param>
public sealed record WelvalixDomainPickerModel(
    bool Visible,
    IReadOnlyList<(string Uid, string Name)> Domains,
    string? Current);

/// <summary>
/// Derives the picker model from the plan, the (possibly null) selected
/// component, and the session's last-resolved working domain
/// ([WELVALIX.INTERACTION-PALETTE.001]). With a selected component the preselection
/// is its <see cref="WelvalixPlanComponent.CommonDomain"/> when that names a live
/// Common component, else the first domain in the list. With no component
/// selected: the session working domain if it still names a live Common
/// component, else the first domain in the list.
/// Hidden with an empty list when the plan has zero Common components.
/// </summary>
public static class WelvalixDomainPicker
{
    /// <summary>
    /// One shared hidden model is returned in every hidden case, so callers always get the same
    /// instance with an empty list and no preselection.
    /// </summary>
    private static readonly WelvalixDomainPickerModel Hidden =
        new(false, Array.Empty<(string, string)>(), null);

    /// <summary>Display model for the given Common components
    /// ([WELVALIX.INTERACTION-PALETTE.001]).</summary>
    public static WelvalixDomainPickerModel For(
        WelvalixPlanFile? plan, WelvalixPlanComponent? selected, string? workingDomainUid)
    {
        if (plan == null)
        {
            return Hidden;
        }
        // OrderBy is a stable sort, so components with equal names keep their document order.
        var domains = plan.Components
            .Where(c => plan.Pins.Any(
                p => p.ComponentUid == c.Uid && p.Kind == WelvalixPlanPinKind.Common))
            .OrderBy(c => c.Name, StringComparer.Ordinal)
            .Select(c => (c.Uid, c.Name))
            .ToList();
        if (domains.Count == 0)
        {
            return Hidden;
        }
        // A selected Common component is its own domain — no picker.
        if (selected != null && plan.Pins.Any(
            p => p.ComponentUid == selected.Uid && p.Kind == WelvalixPlanPinKind.Common))
        {
            return Hidden;
        }
        // Read as: a selected component uses its own CommonDomain if that is in the list; with no
        // selection, the session's working domain is used if it is in the list; otherwise the
        // first listed domain is used. Example: a selected component whose CommonDomain names a
        // removed plate gets domains[0], not the working domain.
        var current = selected != null && IsKnown(selected.CommonDomain)
            ? selected.CommonDomain
            : selected == null && IsKnown(workingDomainUid)
                ? workingDomainUid
                : domains[0].Uid;
        return new WelvalixDomainPickerModel(true, domains, current);

        // A local function over domains, so a uid counts as known only if it names a component in
        // this freshly built list. Null or empty is never known.
        bool IsKnown(string? uid) =>
            !string.IsNullOrEmpty(uid) && domains.Any(d => d.Uid == uid);
    }
}
