/*
 * Builds the accordion model for test points. GroupPins buckets non-common pins by component key
 * in first-seen order, names each bucket from its first pin's label and colours its header with
 * HeaderColourFor. Group applies that to every pin of the plan. GroupByDomain first splits
 * non-common pins into one slice per component that owns a common pin, then groups each slice the
 * same way.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// One component's test points as accordion rows. Common pins are not grouped here;
/// grouping is by COMPONENT, and the name is the label up to its first comma
/// ("TP02, R47_11" → "TP02"). Header colour: pink if any no-signature, else red if any
/// bad, else gold if any untested, else green when all good.
/// </summary>
public sealed class WelvalixTestPointGroup
{
    public string ComponentName { get; init; } = "";
    public IReadOnlyList<WelvalixPlanPin> Pins { get; init; } = Array.Empty<WelvalixPlanPin>();
    public string HeaderColourHex { get; init; } = "#FFFFFF";
    public int PinCount => Pins.Count;
}

/// <summary>
/// One common domain: the component groups whose pins belong to it.
/// </summary>
public sealed class WelvalixTestPointDomain
{
    /// <summary>Name of the component that keys this domain.
    /// Null for the single un-split domain of a plan with no common points.</summary>
    public string? DomainName { get; init; }
    /// <summary>Component UID for the domain — stable grouping identity ("" for the
    /// single un-split domain).</summary>
    public string DomainKey { get; init; } = "";
    /// <summary>
    /// Component groups of this domain, in the order each component's first pin appears in the
    /// plan.
    /// </summary>
    public IReadOnlyList<WelvalixTestPointGroup> Components { get; init; } = Array.Empty<WelvalixTestPointGroup>();
}

/// <summary>
/// Entry points that rebuild groups or domains from a plan on every call; a null plan gives an
/// empty list.
/// </summary>
public static class WelvalixTestPointGrouping
{
    /// <summary>
    /// Groups all of the plan's pins with no domain split; common pins are dropped inside
    /// GroupPins.
    /// </summary>
    public static IReadOnlyList<WelvalixTestPointGroup> Group(WelvalixPlanFile? plan)
    {
        if (plan is null) return Array.Empty<WelvalixTestPointGroup>();
        return GroupPins(plan.Pins);
    }

    /// <summary>
    /// Splits the non-common pins into domains: one per distinct component among the
    /// plan's common pins, ordered by component name. The FIRST domain is the DEFAULT,
    /// taking the pins of every component whose <see cref="WelvalixPlanComponent.CommonDomain"/>
    /// names no domain. Plans with no common points emit one domain with no name,
    /// grouping every pin.
    /// </summary>
    public static IReadOnlyList<WelvalixTestPointDomain> GroupByDomain(WelvalixPlanFile? plan)
    {
        if (plan is null) return Array.Empty<WelvalixTestPointDomain>();

        // Commons are collected first because a plan with no common pin skips domain splitting and
        // returns one unnamed domain with key "".
        var commons = new List<WelvalixPlanPin>();
        foreach (WelvalixPlanPin p in plan.Pins) if (p.Kind == WelvalixPlanPinKind.Common) commons.Add(p);
        if (commons.Count == 0)
            return new[] { new WelvalixTestPointDomain { DomainName = null, DomainKey = "", Components = GroupPins(plan.Pins) } };

        // If a uid appears on more than one component, the last one's name wins.
        var nameByComp = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (WelvalixPlanComponent c in plan.Components) nameByComp[c.Uid] = c.Name;

        // One domain per distinct component uid among the common pins; several common pins on one
        // component still give a single domain.
        var domainKeys = new List<string>();                // distinct domains, first-seen
        var domainSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (WelvalixPlanPin p in commons)
            if (domainSet.Add(p.ComponentUid)) domainKeys.Add(p.ComponentUid);

        // Domains are ordered by component name; the first one is the default.
        domainKeys.Sort((a, b) => StringComparer.Ordinal.Compare(nameOf(a), nameOf(b)));
        // A component's CommonDomain counts only when it is one of the domain keys.
        var domainSetByColour = new HashSet<string>(domainKeys, StringComparer.Ordinal);
        // Example: commons on U1 named "GND" and U2 named "AGND" sort ordinally to AGND then GND,
        // so U2's uid is the default. A uid missing from Components sorts by the uid itself.
        string defaultDomain = domainKeys[0];
        var domainByComp = new Dictionary<string, string>(StringComparer.Ordinal);
        // A component whose CommonDomain is empty, or names a uid that owns no common pin, falls
        // to the default domain.
        foreach (WelvalixPlanComponent c in plan.Components)
            domainByComp[c.Uid] = !string.IsNullOrEmpty(c.CommonDomain) && domainSetByColour.Contains(c.CommonDomain)
                ? c.CommonDomain : defaultDomain;

        // Pins whose component uid is not in Components at all also land in the default domain.
        string domainOf(WelvalixPlanPin p) =>
            domainByComp.TryGetValue(p.ComponentUid, out var d) ? d : defaultDomain;

        // Used by the sort above; as a local function it can be called before its declaration, and
        // nameByComp is filled by then.
        string nameOf(string uid) => nameByComp.TryGetValue(uid, out var n) ? n : uid;

        var domains = new List<WelvalixTestPointDomain>(domainKeys.Count);
        // Each domain rescans every pin, and common pins never enter any slice, so each non-common
        // pin ends up in exactly one domain.
        foreach (string key in domainKeys)
        {
            var slice = new List<WelvalixPlanPin>();
            foreach (WelvalixPlanPin p in plan.Pins)
                if (p.Kind != WelvalixPlanPinKind.Common && domainOf(p) == key) slice.Add(p);
            // DomainName falls back to the uid when no component carries that uid.
            domains.Add(new WelvalixTestPointDomain { DomainName = nameOf(key), DomainKey = key, Components = GroupPins(slice) });
        }
        return domains;
    }

    private static IReadOnlyList<WelvalixTestPointGroup> GroupPins(IReadOnlyList<WelvalixPlanPin> pins)
    {
        // The dictionary gives lookup and the list keeps order, so groups come out in the order
        // each component key is first met.
        var buckets = new Dictionary<string, List<WelvalixPlanPin>>(StringComparer.Ordinal);
        var order = new List<string>();

        foreach (var pin in pins)
        {
            // Needed because Group passes every plan pin; the slices from GroupByDomain already
            // hold no common pins.
            if (pin.Kind == WelvalixPlanPinKind.Common) continue;   // commons are not grouped here
            string key = WelvalixPinMarkerBuilder.ComponentKey(pin);   // grouping is per COMPONENT, not per colour
            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<WelvalixPlanPin>();
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(pin);
        }

        var groups = new List<WelvalixTestPointGroup>(order.Count);
        foreach (var key in order)
        {
            var slice = buckets[key];
            // Only the first pin's label names the group, so later pins with the same component
            // key but a different label prefix are shown under that name.
            string name = ComponentNameFromLabel(slice[0].Label);
            groups.Add(new WelvalixTestPointGroup
            {
                ComponentName = name,
                Pins = slice,
                HeaderColourHex = HeaderColourFor(slice),
            });
        }
        return groups;
    }

    public static string HeaderColourFor(IReadOnlyList<WelvalixPlanPin> pins)
    {
        if (pins.Count == 0) return "#FFFFFF";

        bool any = false;
        bool anyNoSig = false;
        bool anyBad = false;
        bool anyNoTest = false;
        bool allGood = true;
        // NoTest and SkipShort pins are skipped entirely, so a group whose pins are all disabled
        // or shorted stays white.
        foreach (var pin in pins)
        {
            var s = WelvalixPinMarkerBuilder.EffectiveStatus(pin);
            switch (s)
            {
                case WelvalixPlanPinStatus.NoTest:
                case WelvalixPlanPinStatus.SkipShort:
                    continue;
            }
            // Example: effective statuses Good, Bad, Untested give red because Bad is checked
            // before Untested; Good, Good, SkipShort give green.
            any = true;
            if (s == WelvalixPlanPinStatus.NoSignature) anyNoSig = true;
            if (s == WelvalixPlanPinStatus.Bad)          anyBad = true;
            if (s == WelvalixPlanPinStatus.Untested)    anyNoTest = true;
            // Any status other than the four named here clears allGood without setting another
            // flag, so such a group falls through to white.
            if (s != WelvalixPlanPinStatus.Good)          allGood = false;
        }

        if (!any) return "#FFFFFF";
        if (anyNoSig) return "#FF66CC";
        if (anyBad)   return "#FF4444";
        if (anyNoTest) return "#FFD700";
        if (allGood)  return "#00CC00";
        return "#FFFFFF";
    }

    // "TP02, R47_11" → "TP02"; "R55_1" → "R55_1".
    private static string ComponentNameFromLabel(string label)
    {
        // A null or empty label names the group "Ungrouped".
        if (string.IsNullOrEmpty(label)) return "Ungrouped";
        int comma = label.IndexOf(',');
        // The test is comma > 0, so a label that starts with a comma, such as ", R1", keeps the
        // whole trimmed label.
        if (comma > 0)
            return label[..comma].Trim();
        return label.Trim();
    }
}
