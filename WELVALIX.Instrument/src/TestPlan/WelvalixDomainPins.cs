/*
 * Resolves which Common-plate domain each component and pin belongs to, lists all domains in one
 * fixed order, and collects the pins of a given domain. Each public method rebuilds the same
 * lookups from the plan: the set of Common component uids, the default domain, and a map from
 * component uid to its stored CommonDomain. Effective then applies a single rule to a component
 * uid using those lookups, so every consumer classifies a pin the same way.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Domain membership: a pin's domain comes from its component's
/// CommonDomain (a Common component's own Uid domain) — the per-pin BatchGroupId
/// mirror is retired ([WELVALIX.DOMAIN-MEMBERSHIP.001], [WELVALIX.DATA.002]):
/// the <c>"BatchGroup"</c> admission path, the singleton migration, and the
/// settle-time rehome are gone. Free of WPF; shared by the canvas (colouring),
/// DomainColorCanvasHarness (assertions), and the test-cycle (success gates).
/// </summary>
public static class WelvalixDomainPins
{
    /// <summary>
    /// The domain a pin belongs to, by domainOf(componentUid).
    /// </summary>
    /// <returns>Null when <paramref name="plan"/> is null.</returns>
    public static string? EffectiveDomainOf(WelvalixPlanFile? plan, string? componentUid)
    {
        if (plan == null)
        {
            return null;
        }
        var common = CommonComponentUids(plan);
        // The lookups are rebuilt on every call, so results always follow the current plan but
        // each call rescans it. InDomain, by contrast, builds them once for its whole loop.
        return Effective(componentUid, common, DefaultDomain(plan, common), DomainByComponent(plan));
    }

    /// <summary>
    /// Every domain in the plan, sorted by the Common-plate component's Name
    /// ([ORDINAL]) with document order as the tie-break — ONE ordering for colour
    /// assignment, every consumer, and the test readout (ADR_AI_0030 §3).
    /// </summary>
    public static IReadOnlyList<string> AllDomainsOrdered(WelvalixPlanFile? plan)
    {
        if (plan == null)
        {
            return Array.Empty<string>();
        }
        var common = CommonComponentUids(plan);
        // Filtering plan.Components by the Common set leaves out any Common pin whose owner uid
        // names no component. The stable OrderBy keeps equal names in document order.
        return plan.Components
            .Where(c => common.Contains(c.Uid))
            .OrderBy(c => c.Name, StringComparer.Ordinal)
            .Select(c => c.Uid)
            .ToList();
    }

    /// <summary>
    /// The pin Uids whose effective domain is <paramref name="domainUid"/>, in
    /// plan.Pins order — what the picker's rubber band selects atop the containment hit-test
    /// (ADR_AI_0033 §1; the canvas lookup queries the plan's classification and
    /// mirrors it here — no second ephemeral store).
    /// </summary>
    public static IReadOnlyList<string> InDomain(WelvalixPlanFile? plan, string? domainUid)
    {
        if (plan == null)
        {
            return Array.Empty<string>();
        }
        var common = CommonComponentUids(plan);
        var def = DefaultDomain(plan, common);
        var byComp = DomainByComponent(plan);
        var result = new List<string>();
        foreach (var p in plan.Pins)
        {
            // The ordinal comparison also matches nulls: a null domainUid selects every pin whose
            // effective domain is null, which is every pin when the plan has no Common components.
            if (string.Equals(
                Effective(p.ComponentUid, common, def, byComp),
                domainUid,
                StringComparison.Ordinal))
            {
                result.Add(p.Uid);
            }
        }
        return result;
    }

    /// <summary>
    /// Rules, in order: a missing owner uid takes the default domain; a Common component is its own
    /// domain; otherwise a non-empty stored CommonDomain is returned as it stands; an empty
    /// CommonDomain or an unknown component falls back to the default. Example: with plates named
    /// GND and VCC, a resistor with an empty CommonDomain resolves to the GND plate's uid, because
    /// GND sorts first by ordinal comparison.
    /// </summary>
    private static string? Effective(string? componentUid, HashSet<string> common,
        string? def, IReadOnlyDictionary<string, string> byComp)
    {
        if (string.IsNullOrEmpty(componentUid))
        {
            return def;
        }
        if (common.Contains(componentUid))
        {
            return componentUid;
        }
        if (byComp.TryGetValue(componentUid, out var dom) && !string.IsNullOrEmpty(dom))
        {
            return dom;
        }
        return def;
    }

    /// <summary>
    /// Uids of the components owning at least one pin whose Kind is
    /// <see cref="WelvalixPlanPinKind.Common"/> — each is its own domain
    /// ([WELVALIX.DOMAIN-MEMBERSHIP.001]).
    /// </summary>
    private static HashSet<string> CommonComponentUids(WelvalixPlanFile plan) =>
        plan.Pins
            .Where(p => p.Kind == WelvalixPlanPinKind.Common && !string.IsNullOrEmpty(p.ComponentUid))
            .Select(p => p.ComponentUid)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Name-ordinal-first Common-component Uid (document order breaks ties) — the
    /// domain fallback for a component with an unusable domain (ADR_AI_0030 §3);
    /// null when the plan has no Common components.
    /// </summary>
    private static string? DefaultDomain(WelvalixPlanFile plan, HashSet<string> common) =>
        plan.Components
            .Where(c => common.Contains(c.Uid))
            .OrderBy(c => c.Name, StringComparer.Ordinal)
            .Select(c => c.Uid)
            .FirstOrDefault();

    /// <summary>
    /// Component Uid → its CommonDomain; a later duplicate Uid overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> DomainByComponent(WelvalixPlanFile plan)
    {
        // Assigning through the indexer is what lets a duplicate Uid replace the earlier entry
        // instead of throwing as Dictionary.Add would. A null CommonDomain is stored as is, and
        // Effective treats it like an empty one.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in plan.Components)
        {
            map[c.Uid] = c.CommonDomain;
        }
        return map;
    }
}
