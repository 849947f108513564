/*
 * Computes the test order of a plan's pins from their recorded pixel positions. Order splits the
 * primary axis into equal strips, ranks whole components by the position of their lowest-numbered
 * pin, and lists each component's pins by pin number, returning pin UIDs. SortInPlace gets that
 * list from OrderForPlan, which calls Order once, or once per segmented-bus domain with that
 * domain's GND Common pins placed first. It then reorders plan.Pins to match and rebuilds
 * plan.Sequence; nothing is kept between calls.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Reorders a plan's pins along the selected WelvalixStrips return path — per
/// group (segmented-bus domain), within strips, by component/pin — and
/// renumbers the 1-based Sequence. Mirrors the manual sort, but keyed off
/// the plan's recorded pixel coordinates instead of screen-mapped ones.
///
/// The PRIMARY axis is the one that zig-zags back and forth; the SECONDARY
/// axis is the nested loop (defines WelvalixDirection). For R→L the runs are
/// right-to-left and the next run steps DOWN; the SECONDARY toggle (up/dn)
/// steps toward bottom-to-top instead — i.e. the perpendicular mirror.
/// </summary>
public static class WelvalixPinSequenceSort
{
    public static IReadOnlyList<string> Order(
        IReadOnlyList<WelvalixPlanPin>    pins,
        double                       imageWidth,
        double                       imageHeight,
        double                       stripFraction,
        WelvalixSequencePrimaryDirection  direction,
        bool                         secondaryDescending = false,
        WelvalixSequencePriority          priority            = WelvalixSequencePriority.Component)
    {
        // Null or empty input gives an empty list; otherwise the result holds every pin's UID
        // exactly once.
        if (pins == null || pins.Count == 0) return Array.Empty<string>();

        // Axis consistency holds by construction: LTR/RTL are the horizontal
        // (X) axis, BTT/TTB the vertical (Y) axis — nothing to derive or hardcode.
        bool primaryIsX = direction is WelvalixSequencePrimaryDirection.LeftToRight
                                    or WelvalixSequencePrimaryDirection.RightToLeft;
        // RTL and BTT only reverse the strip numbering in StripIndexOf; inside a strip the primary
        // coordinate still sorts ascending.
        bool primaryDescending = direction is WelvalixSequencePrimaryDirection.RightToLeft
                                           or WelvalixSequencePrimaryDirection.BottomToTop;

        double imageDim = primaryIsX ? imageWidth : imageHeight;
        // The strip count is the rounded reciprocal of stripFraction, and at least one. For
        // example, 0.25 gives 4 strips, 0.3 gives 3 (1/0.3 ≈ 3.33), and a zero or negative
        // fraction gives a single strip.
        int    numStrips = stripFraction > 0
            ? Math.Max(1, (int)Math.Round(1.0 / stripFraction))
            : 1;
        // A zero or negative image size makes the strip size infinite, which StripIndexOf maps to
        // strip 0 for every pin. For example, a width of 1000 with 4 strips gives 250-pixel
        // strips.
        double stripSize = imageDim > 0 ? imageDim / numStrips : double.PositiveInfinity;

        // Group by component. Coordinate + name sort keys carried in the tuple.
        var groups = pins.GroupBy(p => string.IsNullOrEmpty(p.ComponentUid) ? "#" + p.Uid : p.ComponentUid);
        // Pins are grouped by ComponentUid, and a pin with no component gets the key '#'+Uid, so
        // each unassigned pin forms its own group. Only the representative pin is ranked, so a
        // component's pins stay together in the output even when they lie in different strips.
        var ordered = groups
            .Select(g =>
            {
                // Representative = lowest pin number; rank key = its strip,
                // secondary coordinate, primary coordinate, component UID.
                var rep = g.OrderBy(p => p.PinNumber).ThenBy(p => p.Uid, StringComparer.Ordinal).First();
                // Rank order is strip, then secondary coordinate (negated when
                // secondaryDescending, which reverses it), then primary coordinate. The group key,
                // compared ordinally, is the final tie-break, so equal positions still give a
                // repeatable order.
                return (Strip: StripIndexOf(rep, primaryIsX, stripSize, numStrips, primaryDescending),
                        Secondary: SecondaryCoordOf(rep, primaryIsX),
                        Primary: PrimaryCoordOf(rep, primaryIsX),
                        NameKey: g.Key,
                        Group: g);
            })
            .OrderBy(x => x.Strip).ThenBy(x => secondaryDescending ? -x.Secondary : x.Secondary).ThenBy(x => x.Primary).ThenBy(x => x.NameKey, StringComparer.Ordinal)
            .ToList();

        var sequence = new List<string>(pins.Count);
        foreach (var run in ordered)
        {
            // Within a group, pins run by PinNumber, with the UID as tie-break for duplicate
            // numbers.
            foreach (var p in run.Group.OrderBy(p => p.PinNumber).ThenBy(p => p.Uid, StringComparer.Ordinal))
                sequence.Add(p.Uid);
        }
        return sequence;
    }

    /// <summary>
    /// In-place variant: rewrites plan.Pins to the requested order and
    /// replaces plan.Sequence with a 1..N renumber of the new arrangement.
    /// Pins missing from the supplied order are appended at the end.
    /// <para/>
    /// When the plan has any <see cref="WelvalixPlanPinKind.Common"/> pins, sorting
    /// runs per segmented-bus group so each subset's GNDs are contiguous
    /// (matching the manual sort's per-group behaviour). Layout: for each
    /// distinct Common.ComponentUid, ordered by component name, that group's
    /// Common pins followed by its sorted signal pins. Plans without Common
    /// pins (the segmented bus is off) sort with the plain global order.
    /// </summary>
    public static void SortInPlace(
        WelvalixPlanFile                 plan,
        double                      imageWidth,
        double                      imageHeight,
        double                      stripFraction,
        WelvalixSequencePrimaryDirection direction,
        bool                        secondaryDescending = false,
        WelvalixSequencePriority         priority            = WelvalixSequencePriority.Component)
    {
        if (plan is null) return;
        var ordered = OrderForPlan(plan, imageWidth, imageHeight, stripFraction,
                                   direction, secondaryDescending, priority);
        // Maps each UID to its position; a duplicated UID keeps its later position because the
        // indexer overwrites.
        var rank = new Dictionary<string, int>(ordered.Count, StringComparer.Ordinal);
        for (int i = 0; i < ordered.Count; i++) rank[ordered[i]] = i;
        // OrderBy is stable, so pins absent from the ordering all take int.MaxValue and keep their
        // existing relative order at the end.
        var moved = plan.Pins.OrderBy(p => rank.TryGetValue(p.Uid, out var r) ? r : int.MaxValue).ToList();
        plan.Pins.Clear();
        plan.Pins.AddRange(moved);
        // Sequence is rebuilt only from the ordered list, so it holds one entry per ordered UID,
        // numbered 1 to N with no gaps.
        plan.Sequence.Clear();
        for (int i = 0; i < ordered.Count; i++)
            plan.Sequence.Add(new WelvalixPlanSequenceEntry { Sequence = i + 1, Uid = ordered[i] });
    }

    /// <summary>
    /// The interleaved, per-group ordering. Falls back to the plain (global)
    /// <see cref="Order"/> when the plan has no Common pins — the common case.
    /// </summary>
    private static IReadOnlyList<string> OrderForPlan(
        WelvalixPlanFile                 plan,
        double                      imageWidth,
        double                      imageHeight,
        double                      stripFraction,
        WelvalixSequencePrimaryDirection direction,
        bool                        secondaryDescending,
        WelvalixSequencePriority         priority)
    {
        var commons = plan.Pins.Where(p => p.Kind == WelvalixPlanPinKind.Common).ToList();
        if (commons.Count == 0)
            return Order(plan.Pins, imageWidth, imageHeight, stripFraction,
                         direction, secondaryDescending, priority);

        // Subset domains = the distinct Common.ComponentUid of the common pins.
        // A component's GND belongs to that subset's domain by primary key
        // (Component.CommonDomain); signals follow the GND. Components whose
        // CommonDomain isn't one of the subset domains (incl. null) fall back
        // to the plan's first subset rather than guessing.
        var nameByComp = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in plan.Components) nameByComp[c.Uid] = c.Name;
        // Domains are ordered ordinally by their component's Name, falling back to the raw UID
        // when no component matches. For example, Common pins on components named 'GND-B' and
        // 'GND-A' give the order A then B.
        var commonDomains = commons.Select(p => p.ComponentUid)
                                   .Distinct(StringComparer.Ordinal)
                                   .OrderBy(u => nameByComp.TryGetValue(u, out var n) ? n : u, StringComparer.Ordinal)
                                   .ToList();
        var commonDomainSet = new HashSet<string>(commonDomains, StringComparer.Ordinal);
        // commons is non-empty here, so the first sorted domain always exists to serve as the
        // fallback.
        string defaultDomain = commonDomains[0];
        var domainByComp = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var c in plan.Components)
            domainByComp[c.Uid] = (!string.IsNullOrEmpty(c.CommonDomain)
                                   && commonDomainSet.Contains(c.CommonDomain))
                ? c.CommonDomain! : defaultDomain;
        // A pin whose ComponentUid is not in plan.Components, including an unassigned pin, also
        // lands in the first domain.
        string DomainOf(WelvalixPlanPin p) =>
            domainByComp.TryGetValue(p.ComponentUid, out var d) ? d : defaultDomain;

        var result = new List<string>(plan.Pins.Count);

        // One GND-led block per subset domain, walked in sorted subset order.
        foreach (var domain in commonDomains)
        {
            // Common pins are listed in their plan.Pins order, not by position, and match only
            // their own ComponentUid, so every Common pin lands in exactly one block.
            foreach (var p in plan.Pins.Where(p => p.Kind == WelvalixPlanPinKind.Common && p.ComponentUid == domain))
                result.Add(p.Uid);
            // Signal pins are sorted only against pins of the same domain, so strip ranking
            // restarts in each block.
            var sorted = plan.Pins.Where(p => p.Kind != WelvalixPlanPinKind.Common && DomainOf(p) == domain).ToList();
            result.AddRange(Order(sorted, imageWidth, imageHeight, stripFraction,
                                  direction, secondaryDescending, priority));
        }
        return result;
    }

    /// <summary>
    /// Strip index (0..numStrips-1) that the primary coordinate falls in —
    /// respects return direction so a pin near the "end" of the return path
    /// lands in the first walk. With RTL, x=imageWidth maps to strip 0; x=0
    /// maps to the last strip. Returns 0 if stripSize is infinite.
    /// </summary>
    private static int StripIndexOf(WelvalixPlanPin p, bool primaryIsX, double stripSize, int numStrips, bool primaryDescending)
    {
        if (double.IsInfinity(stripSize)) return 0;
        double coord = primaryIsX ? p.PixelX : p.PixelY;
        // Example with a 1000-pixel width and 4 strips: x = 620 gives floor(2.48) = 2. A pin at
        // exactly x = 1000 gives 4 and is clamped to 3, and negative coordinates clamp to 0.
        int raw = (int)Math.Floor(coord / stripSize);
        // Descending then mirrors the index: with 4 strips, raw 2 becomes 1 and raw 3 becomes 0.
        raw = Math.Clamp(raw, 0, numStrips - 1);
        // For RTL/BTT (descending primary), the first walk is the right/bottom strip (numStrips-1).
        return primaryDescending ? (numStrips - 1 - raw) : raw;
    }

    /// <summary>
    /// Primary-axis coordinate of a pin: X for LTR/RTL walks, Y otherwise.
    /// </summary>
    private static double PrimaryCoordOf(WelvalixPlanPin p, bool primaryIsX)
        => primaryIsX ? p.PixelX : p.PixelY;

    /// <summary>
    /// Secondary-axis coordinate of a pin: the axis perpendicular to the
    /// primary. For LTR/RTL walks the secondary axis is Y; the up/down toggle
    /// picks traversal direction.
    /// </summary>
    private static double SecondaryCoordOf(WelvalixPlanPin p, bool primaryIsX)
        => primaryIsX ? p.PixelY : p.PixelX;
}
