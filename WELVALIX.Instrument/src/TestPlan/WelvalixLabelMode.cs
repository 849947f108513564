/*
 * Turns the plan's placed pins on one image into marker records. Pins are grouped by component
 * key, and each group's dot bounding box and per-edge pin counts are computed once. Every pin is
 * then classified against its group's box to pick the side its number label points toward. Colour
 * comes from an effective status in which the NoTest and SkipShort flags override the stored
 * status, and badges come from caller-supplied orphaned and amended uid sets. At render time a
 * marker's natural side is combined with a fit mode from ComputeModeForPin, optionally raised per
 * component through ComputeComponentModes, and ApplyMode or EffectiveLabelSide yields the concrete
 * side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Where the pin's number label sits relative to its dot, derived from where the dot
/// is situated within its component's bounding box.
/// </summary>
public enum WelvalixPinLabelSide
{
    /// <summary>Place label to the left of the dot.</summary>
    LeftOfDot,
    /// <summary>Place label to the right of the dot; also the default for single pins and small components.</summary>
    RightOfDot,
    /// <summary>Place label above the dot.</summary>
    AboveDot,
    /// <summary>Place label below the dot.</summary>
    BelowDot,
}

/// <summary>
/// Per-pin label-rendering mode decided by <see cref="WelvalixPinMarkerBuilder.ComputeModeForPin"/>:
/// <list type="bullet">
///   <item><see cref="Inside"/> — two gaps plus the label fit inside the component body. Place the
///     label on the natural side of the dot (the value stored in
///     <see cref="WelvalixPinMarker.LabelSide"/>).</item>
///   <item><see cref="Outside"/> — the body is at least as wide as the label but too small for the
///     full inside layout. Flip the natural side.</item>
///   <item><see cref="OneSide"/> — the body is narrower than the label. Force the label onto one
///     fixed side.</item>
/// </list>
/// </summary>
public enum WelvalixLabelMode
{
    /// <summary>Both gaps fit inside the component body — label sits on the natural side.</summary>
    Inside,
    /// <summary>Body holds the label but not both gaps — label flipped to the opposite side.</summary>
    Outside,
    /// <summary>Body narrower than the label — label forced onto one fixed side.</summary>
    OneSide,
}

/// <summary>
/// Pure-logic builder for the test-plan editor's pin annotation layer.
/// Turns the plan's pins on one image into framework-agnostic marker records carrying
/// colour, label, label side and badge, so the UI side can paint them directly.
///
/// The label side is driven by dot positions alone: for each component the builder
/// finds the bounding box of its dots and classifies each dot by which edge of the
/// bbox it sits on.
/// </summary>
public static class WelvalixPinMarkerBuilder
{
    // ── Colour constants ─────────────────────────────────────────────────────────
    public const string ColourUntested     = "#FFD700"; // yellow
    public const string ColourGood         = "#00CC00"; // green
    public const string ColourBad          = "#FF4444"; // red
    public const string ColourNoTest       = "#14B8A6"; // teal — skipped regardless of status
    public const string ColourSkipShort    = "#555555"; // dark grey — shorts check owns the dot
    public const string ColourNoSignature  = "#FF66CC"; // pink — no golden signature
    /// <summary>Black — common-pad pin.</summary>
    public const string ColourCommon       = "#000000";
    public const string ColourBadgeOrphaned  = "#FF8800"; // orange overlay badge
    public const string ColourBadgeAmended   = "#00CCFF"; // cyan overlay badge

    // ── Badge helpers ────────────────────────────────────────────────────────────
    public static WelvalixPinBadge BadgeFor(string uid,
                                       IReadOnlyCollection<string>? orphanedPinUids,
                                       IReadOnlyCollection<string>? amendedPinUids)
    {
        // Orphaned is checked first, so a uid present in both sets gets only the orphaned badge; a
        // null set behaves as empty.
        if (orphanedPinUids is not null && orphanedPinUids.Contains(uid)) return WelvalixPinBadge.Orphaned;
        if (amendedPinUids  is not null && amendedPinUids.Contains(uid))  return WelvalixPinBadge.Amended;
        return WelvalixPinBadge.None;
    }

    /// <summary>
    /// Derived from the same badge decision as BadgeFor, so list text and marker badge always
    /// agree; the two leading spaces separate the suffix from the text it is appended to.
    /// </summary>
    public static string SuffixFor(string uid,
                                   IReadOnlyCollection<string>? orphanedPinUids,
                                   IReadOnlyCollection<string>? amendedPinUids) => BadgeFor(uid, orphanedPinUids, amendedPinUids) switch
    {
        WelvalixPinBadge.Orphaned => "  [orphaned]",
        WelvalixPinBadge.Amended  => "  [amended]",
        _ => string.Empty,
    };

    // ── Outside-side helper ──────────────────────────────────────────────────────

    /// <summary>
    /// Mirror an <see cref="WelvalixPinLabelSide"/> value — Left↔Right, Above↔Below.
    /// </summary>
    public static WelvalixPinLabelSide FlipSide(WelvalixPinLabelSide side) => side switch
    {
        WelvalixPinLabelSide.LeftOfDot  => WelvalixPinLabelSide.RightOfDot,
        WelvalixPinLabelSide.RightOfDot => WelvalixPinLabelSide.LeftOfDot,
        WelvalixPinLabelSide.AboveDot   => WelvalixPinLabelSide.BelowDot,
        WelvalixPinLabelSide.BelowDot   => WelvalixPinLabelSide.AboveDot,
        _ => side,
    };

    /// <summary>
    /// Per-pin label-side resolver — the natural side
    /// (<see cref="WelvalixPinMarker.LabelSide"/>) with the mode from
    /// <see cref="ComputeModeForPin"/> applied via <see cref="ApplyMode"/>.
    /// </summary>
    /// <param name="marker">The built marker carrying its own bbox dimensions and pin number.</param>
    /// <param name="fontSizeDip">Effective font size in DIPs.</param>
    /// <param name="imagePxToHostDip">Image-pixels-to-host ratio (host DIPs per image-pixel).</param>
    public static WelvalixPinLabelSide EffectiveLabelSide(WelvalixPinMarker marker, double fontSizeDip, double imagePxToHostDip, double gapImagePx)
    {
        // Short-circuits the same guard ComputeModeForPin applies; its Inside result would map
        // back to the natural side anyway.
        if (imagePxToHostDip <= 0) return marker.LabelSide;

        var mode = ComputeModeForPin(marker, fontSizeDip, imagePxToHostDip, gapImagePx);
        return ApplyMode(marker.LabelSide, mode);
    }

    /// <summary>
    /// Per-pin label-rendering mode for the inside fit check —
    /// claims two gaps plus the label width, all in image pixels:
    /// <list type="bullet">
    ///   <item><description>available = body height (for Above/Below) or body width (for Left/Right)</description></item>
    ///   <item><description>need      = 2·(gap + labelW) + labelH</description></item>
    ///   <item><description>if need ≤ available → <see cref="WelvalixLabelMode.Inside"/></description></item>
    ///   <item><description>else if labelW ≤ available → <see cref="WelvalixLabelMode.Outside"/></description></item>
    ///   <item><description>else → <see cref="WelvalixLabelMode.OneSide"/></description></item>
    /// </list>
    /// </summary>
    public static WelvalixLabelMode ComputeModeForPin(WelvalixPinMarker marker, double fontSizeDip, double imagePxToHostDip, double gapImagePx)
    {
        // Without a positive scale the DIP-to-image-pixel conversion below has no meaning, so the
        // pin keeps its natural side via Inside.
        if (imagePxToHostDip <= 0) return WelvalixLabelMode.Inside;

        // Label width is estimated as 0.6 of the font size per character, converted to image
        // pixels; an empty label still counts as one character, so common pads get a non-zero
        // width. Example: font 12, label "12", scale 2 gives 12·0.6·2/2 = 7.2 px wide and 12/2 = 6
        // px tall.
        var labelWidthImagePx  = fontSizeDip * 0.6 * Math.Max(1, marker.Label.Length) / imagePxToHostDip;
        var labelHeightImagePx = fontSizeDip / imagePxToHostDip;

        // Two gaps and two label widths, plus one label height.
        var needImagePx = 2.0 * (gapImagePx + labelWidthImagePx) + labelHeightImagePx;

        // Above/Below labels sit along the vertical axis, so the box height is the room available;
        // Left/Right labels use the box width.
        var bodyMin = marker.LabelSide is WelvalixPinLabelSide.AboveDot or WelvalixPinLabelSide.BelowDot
            ? marker.ComponentBoxHeight
            : marker.ComponentBoxWidth;

        // A zero extent means a single dot or dots in one line, so there is no body to fit
        // against. Continuing the example with gap 3: need = 2·(3+7.2)+6 = 26.4, so a 30 px body
        // gives Inside, a 10 px body gives Outside (10 ≥ 7.2) and a 5 px body gives OneSide.
        if (bodyMin <= 0) return WelvalixLabelMode.Inside;

        // Inside fits — label sits on the natural side.
        if (needImagePx <= bodyMin) return WelvalixLabelMode.Inside;

        // Body still holds the label alone — flip to the opposite side.
        if (bodyMin >= labelWidthImagePx) return WelvalixLabelMode.Outside;

        // Body narrower than the label — force onto one fixed side.
        return WelvalixLabelMode.OneSide;
    }

    /// <summary>
    /// Apply an <see cref="WelvalixLabelMode"/> to a pin's natural (Inside-mode) label
    /// side to obtain the concrete label side for rendering.
    /// </summary>
    public static WelvalixPinLabelSide ApplyMode(WelvalixPinLabelSide insideSide, WelvalixLabelMode mode) => mode switch
    {
        WelvalixLabelMode.Inside  => insideSide,
        WelvalixLabelMode.Outside => FlipSide(insideSide),
        WelvalixLabelMode.OneSide => insideSide is WelvalixPinLabelSide.LeftOfDot or WelvalixPinLabelSide.RightOfDot
            ? WelvalixPinLabelSide.AboveDot     // for horizontal pins → Above
            : WelvalixPinLabelSide.RightOfDot,  // for vertical pins → Right
        _ => insideSide,
    };

    /// <summary>
    /// Per-component "raise" — returns, for each <see cref="WelvalixPinMarker.ComponentKey"/>
    /// represented in <paramref name="markers"/>, the highest mode any pin in that
    /// component computed via <see cref="ComputeModeForPin"/>, so every pin in the same
    /// footprint can be rendered with the same mode.
    /// </summary>
    public static IDictionary<string, WelvalixLabelMode> ComputeComponentModes(
        IEnumerable<WelvalixPinMarker> markers,
        double fontSizeDip,
        double imagePxToHostDip,
        double gapImagePx)
    {
        // Ordinal comparison matches the grouping dictionaries in ForImage, so the keys carried on
        // markers match exactly.
        var result = new Dictionary<string, WelvalixLabelMode>(StringComparer.Ordinal);
        foreach (var marker in markers)
        {
            var mode = ComputeModeForPin(marker, fontSizeDip, imagePxToHostDip, gapImagePx);
            // Relies on the declaration order Inside < Outside < OneSide, so keeping the larger
            // value picks the most constrained mode in the component; reordering WelvalixLabelMode
            // would change which mode wins.
            if (!result.TryGetValue(marker.ComponentKey, out var existing))
                result[marker.ComponentKey] = mode;
            else if (mode > existing)
                result[marker.ComponentKey] = mode;
        }
        // Only components that appear in the input get an entry; an empty input gives an empty
        // dictionary.
        return result;
    }

    /// <summary>
    /// Decide which side of its OWN dot the pin number should be drawn on,
    /// pointing toward the interior of the component's bounding box.
    /// </summary>
    private static WelvalixPinLabelSide SideForPin(double px, double py, in PinBounds b, in EdgeCounts edges)
    {
        // True when the dots share one x (width zero) or the box is under a tenth as wide as it is
        // tall, e.g. a 4×100 box gives a ratio of 0.04.
        var horizontalSlot = b.Width == 0 || (b.Height > 0 && b.Width / b.Height < 0.1);
        // The mirrored test: the dots share one y, or the box is under a tenth as tall as it is
        // wide.
        var verticalSlot   = b.Height == 0 || (b.Width  > 0 && b.Height / b.Width < 0.1);
        // Both tests hold only when width and height are both zero, i.e. a single dot or
        // coincident dots, which keep the default right-hand label.
        if (horizontalSlot && verticalSlot) return WelvalixPinLabelSide.RightOfDot;
        // The label points toward the box centre along the column: a dot in the upper half gets
        // its label below, one in the lower half above; a dot exactly on the midline goes above.
        if (horizontalSlot) return py < (b.Top + b.Bottom) / 2 ? WelvalixPinLabelSide.BelowDot : WelvalixPinLabelSide.AboveDot;
        // Along a row, a dot in the left half gets its label to the right and one in the right
        // half to the left; a dot on the midline goes left.
        if (verticalSlot)   return px < (b.Left + b.Right) / 2 ? WelvalixPinLabelSide.RightOfDot : WelvalixPinLabelSide.LeftOfDot;

        // Small components (three pins or fewer) keep the default right-hand label.
        if (edges.Total <= 3) return WelvalixPinLabelSide.RightOfDot;

        // Distances from the dot to each box edge, all non-negative because the box spans every
        // dot; the smaller of each pair tells which edge on that axis is nearer.
        double dL = px - b.Left, dR = b.Right - px, dT = py - b.Top, dB = b.Bottom - py;
        var minH = Math.Min(dL, dR);
        var minV = Math.Min(dT, dB);

        // Tolerance is 5% of the shorter side but at least 2 px, e.g. 3 px for a 100×60 box. When
        // the nearest horizontal and vertical edge distances differ by no more than this, the dot
        // counts as a corner.
        var tol = Math.Max(2.0, 0.05 * Math.Min(b.Width, b.Height));
        if (Math.Abs(minH - minV) <= tol)
        {
            // Corner dot: the edge holding more pins decides.
            var hCount = dL <= dR ? edges.Left : edges.Right;
            var vCount = dT <= dB ? edges.Top  : edges.Bottom;
            // Example: a top-left corner dot of a part with 5 pins on the top edge and 2 on the
            // left gives vCount 5 > hCount 2, so the label goes below, into the box.
            if (vCount > hCount) return dT <= dB ? WelvalixPinLabelSide.BelowDot : WelvalixPinLabelSide.AboveDot;
            // Equal counts fall through to the nearest-edge rule below.
            if (hCount > vCount) return dL <= dR ? WelvalixPinLabelSide.RightOfDot : WelvalixPinLabelSide.LeftOfDot;
        }

        // Labels always point inward: near the left edge the label goes right, and near the top it
        // goes below. Using ≤ makes a distance tie favour the left/right placement.
        if (minH <= minV) return dL <= dR ? WelvalixPinLabelSide.RightOfDot : WelvalixPinLabelSide.LeftOfDot;
        return dT <= dB ? WelvalixPinLabelSide.BelowDot : WelvalixPinLabelSide.AboveDot;
    }

    /// <summary>
    /// Grouping key for a pin's component: the component uid, else the label up to
    /// its first comma, else the whole label, else "Ungrouped".
    /// </summary>
    public static string ComponentKey(WelvalixPlanPin pin)
    {
        // A non-empty uid always wins, so pins that have one never group by label.
        if (!string.IsNullOrEmpty(pin.ComponentUid)) return pin.ComponentUid;
        var label = pin.Label ?? string.Empty;
        var comma = label.IndexOf(',');
        // Requiring comma > 0 sends a label with a leading comma to the whole-label branch; "U3,
        // pin 4" yields "U3".
        if (comma > 0) return label[..comma].Trim();
        // A null or empty label groups under the literal "Ungrouped", while a whitespace-only
        // label trims to an empty key.
        return string.IsNullOrEmpty(label) ? "Ungrouped" : label.Trim();
    }

    /// <summary>Maps pin status to fill colour hex.</summary>
    public static string ColourFor(WelvalixPlanPinStatus status) => status switch
    {
        WelvalixPlanPinStatus.Untested    => ColourUntested,
        WelvalixPlanPinStatus.Good        => ColourGood,
        WelvalixPlanPinStatus.Bad         => ColourBad,
        WelvalixPlanPinStatus.NoTest      => ColourNoTest,
        WelvalixPlanPinStatus.SkipShort   => ColourSkipShort,
        WelvalixPlanPinStatus.NoSignature => ColourNoSignature,
        _                            => ColourUntested,
    };

    /// <summary>
    /// Picks the marker status based on what the pin currently is rather than just what the status enum says.
    /// NoTest takes precedence, then SkipShort. Pins with no golden signature and no status yet
    /// show as NoSignature.
    /// </summary>
    public static WelvalixPlanPinStatus EffectiveStatus(WelvalixPlanPin pin)
    {
        // Flags are checked before the stored status, so a NoTest pin shows teal even if it
        // previously tested Bad.
        if (pin.NoTest) return WelvalixPlanPinStatus.NoTest;
        if (pin.SkipShort) return WelvalixPlanPinStatus.SkipShort;
        // default(WelvalixPlanPinStatus) is whichever member has value 0. A pin without a golden
        // signature still shows its stored status once that is non-default; only when both are
        // missing does it become NoSignature.
        if (pin.GoldenSignature is not null || pin.Status != default(WelvalixPlanPinStatus)) return pin.Status;
        return WelvalixPlanPinStatus.NoSignature;
    }

    /// <summary>
    /// Pins within tolerance of each edge. A corner dot counts toward two edges, so the four counts
    /// can sum to more than Total, which is the whole group size.
    /// </summary>
    private readonly record struct EdgeCounts(int Left, int Right, int Top, int Bottom, int Total);
    /// <summary>
    /// Box spanned by dot centres only, in image pixels; as built in ForImage, Top holds the
    /// smallest y and Bottom the largest.
    /// </summary>
    private readonly record struct PinBounds(double Left, double Right, double Top, double Bottom)
    {
        public double Width => Right - Left;
        public double Height => Bottom - Top;
    }

    /// <summary>
    /// Lazily yields one marker per placed pin on the image, in plan order. Nothing runs until
    /// enumeration, and each enumeration re-reads plan.Pins.
    /// </summary>
    public static IEnumerable<WelvalixPinMarker> ForImage(WelvalixPlanFile? plan, string imageRef,
                                                     IReadOnlyCollection<string>? orphanedPinUids = null,
                                                     IReadOnlyCollection<string>? amendedPinUids = null)
    {
        // A null plan yields an empty sequence.
        if (plan is null) yield break;

        // Group pins by component for this image
        var components = new Dictionary<string, List<WelvalixPlanPin>>(StringComparer.Ordinal);
        foreach (var pin in plan.Pins)
        {
            if (!string.Equals(pin.ImageRef, imageRef, StringComparison.Ordinal)) continue;
            // (0,0) is treated as unplaced, so a pin actually placed at the image origin is
            // skipped as well.
            if (pin.PixelX == 0 && pin.PixelY == 0) continue; // skip unplaced pins
            var k = ComponentKey(pin);
            if (!components.TryGetValue(k, out var list)) { list = []; components[k] = list; }
            list.Add(pin);
        }

        // Precalculate bounding boxes and edge specific counts
        var bounds = new Dictionary<string, PinBounds>(StringComparer.Ordinal);
        var edges = new Dictionary<string, EdgeCounts>(StringComparer.Ordinal);
        foreach (var kvp in components)
        {
            // Starting from the opposite extremes lets the first pin set all four values; every
            // group holds at least one pin, so the sentinels never reach the box.
            var minX = double.MaxValue; var maxX = double.MinValue;
            var minY = double.MaxValue; var maxY = double.MinValue;
            foreach (var p in kvp.Value)
            {
                if (p.PixelX < minX) minX = p.PixelX;
                if (p.PixelX > maxX) maxX = p.PixelX;
                if (p.PixelY < minY) minY = p.PixelY;
                if (p.PixelY > maxY) maxY = p.PixelY;
            }
            var b = new PinBounds(minX, maxX, minY, maxY);
            bounds[kvp.Key] = b;

            // The same 5%-of-shorter-side, minimum 2 px rule as the corner test in SideForPin;
            // here a pin must be strictly closer than the tolerance to count on an edge.
            var tol = Math.Max(2.0, 0.05 * Math.Min(b.Width, b.Height));
            int l = 0, r = 0, t = 0, m = 0;
            foreach (var p in kvp.Value)
            {
                if (Math.Abs(p.PixelX - b.Left)   < tol) l++;
                if (Math.Abs(p.PixelX - b.Right)  < tol) r++;
                if (Math.Abs(p.PixelY - b.Top)    < tol) t++;
                if (Math.Abs(p.PixelY - b.Bottom) < tol) m++;
            }
            edges[kvp.Key] = new EdgeCounts(l, r, t, m, kvp.Value.Count);
        }

        // A second pass with the same two filters, so every emitted marker belongs to a group
        // built in the first pass.
        foreach (var pin in plan.Pins)
        {
            if (!string.Equals(pin.ImageRef, imageRef, StringComparison.Ordinal)) continue;
            if (pin.PixelX == 0 && pin.PixelY == 0) continue;

            var key = ComponentKey(pin);
            // The fallbacks give a zero-size box and zero counts; with matching filters a placed
            // pin always finds its group's entries.
            var b = bounds.TryGetValue(key, out var boundsItem) ? boundsItem : new PinBounds(pin.PixelX, pin.PixelX, pin.PixelY, pin.PixelY);
            var e = edges.TryGetValue(key, out var edgesItem) ? edgesItem : new EdgeCounts(0,0,0,0,0);
            var side = SideForPin(pin.PixelX, pin.PixelY, in b, in e);

            var isCommon = pin.Kind == WelvalixPlanPinKind.Common;
            yield return new WelvalixPinMarker
            {
                PixelX = pin.PixelX,
                PixelY = pin.PixelY,
                ColourHex  = isCommon ? ColourCommon : ColourFor(EffectiveStatus(pin)),
                // Common-pads carry no label. Test pins use the fallback chain
                // PinNumber → Label → "".
                Label      = isCommon
                    ? string.Empty
                    : (pin.PinNumber > 0 ? pin.PinNumber.ToString() : pin.Label ?? string.Empty),
                Uid        = pin.Uid,
                LabelSide  = side,
                Badge      = BadgeFor(pin.Uid, orphanedPinUids, amendedPinUids),
                // Component bbox in image pixels, used by the rendering layer's
                // label fit check.
                ComponentBoxWidth  = b.Width,
                ComponentBoxHeight = b.Height,
                ComponentBoxLeft   = b.Left,
                ComponentBoxTop    = b.Top,
                IsCommon = isCommon,
                // Pin-1 marker.
                IsPinOne = pin.PinNumber == 1,
                ComponentKey = key,
            };
        }
    }
}
