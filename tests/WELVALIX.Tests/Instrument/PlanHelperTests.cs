// Plan authoring helpers: anchors and pin interpolation, the strip sequence sort (plain
// and per segmented-bus domain), domain membership, the short scan.
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.Tests.Instrument;

public class PlanHelperTests
{
    /// <summary>Anchors are clicked at x = 10 × their pin number, so every pin must land on x = 10 × pin.</summary>
    private static void AssertPinsOnTheirNumbers(IReadOnlyList<(int Pin, double X, double Y)> pins, int count)
    {
        // Pins must come back numbered 1..count in order, with no gaps or repeats.
        Assert.Equal(Enumerable.Range(1, count), pins.Select(p => p.Pin));
        Assert.All(pins, p => Assert.Equal(10.0 * p.Pin, p.X, 1e-9));
    }

    /// <summary>
    /// Each anchor pin becomes a click at x = 10 × pin, y = 5. Any interpolation that is linear in
    /// pin number then reproduces x = 10 × pin for the pins between anchors: anchors 1 and 7 at x =
    /// 10 and 70 put pin 4 at 40.
    /// </summary>
    private static List<(double, double)> Clicks(IEnumerable<int> anchorPins) => anchorPins.Select(p => (10.0 * p, 5.0)).ToList();

    /// <summary>
    /// Each row asks the template which pins need anchors, clicks exactly those, and lets the
    /// interpolator fill in the rest.
    /// </summary>
    [Theory]
    [InlineData(WelvalixComponentShape.TwoPin, 2)]
    [InlineData(WelvalixComponentShape.DIP, 14)]
    [InlineData(WelvalixComponentShape.QFP, 32)]
    [InlineData(WelvalixComponentShape.Connector, 7)]
    public void New_component_pins_are_interpolated_between_the_clicked_anchors(WelvalixComponentShape shape, int pins)
        => AssertPinsOnTheirNumbers(WelvalixComponentInterpolator.Interpolate(shape, pins, Clicks(WelvalixComponentTemplate.AnchorPins(shape, pins))), pins);

    [Fact]
    public void Rect_and_grid_parts_interpolate_side_by_side_and_row_by_row()
    {
        // Rect and grid parts use their own anchor sets and interpolators. The 3 × 4 grid gives
        // the 12 pins checked.
        AssertPinsOnTheirNumbers(WelvalixComponentInterpolator.InterpolateRect(10, 3, Clicks(WelvalixComponentTemplate.RectAnchorPins(10, 3))), 10);
        AssertPinsOnTheirNumbers(WelvalixComponentInterpolator.InterpolateGrid(3, 4, Clicks(WelvalixComponentTemplate.GridAnchorPins(3, 4))), 12);
    }

    /// <summary>
    /// Clicks here sit at pins 1..clicks rather than at the template's anchors. Both DIP rows
    /// expect ArgumentException, while an IcRect passed to the generic Interpolate expects
    /// InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData(WelvalixComponentShape.DIP, 7, 4, typeof(ArgumentException))]
    [InlineData(WelvalixComponentShape.DIP, 8, 3, typeof(ArgumentException))]
    [InlineData(WelvalixComponentShape.IcRect, 8, 8, typeof(InvalidOperationException))]
    public void Impossible_components_are_refused(WelvalixComponentShape shape, int pins, int clicks, Type error)
        => Assert.Throws(error, () => WelvalixComponentInterpolator.Interpolate(shape, pins, Clicks(Enumerable.Range(1, clicks))));

    /// <summary>
    /// Builds the pin through Plans.Pin, then replaces its default position (x = 10 × number, y =
    /// 20) with the given pixels.
    /// </summary>
    private static WelvalixPlanPin At(string uid, string comp, int number, double x, double y)
    {
        var p = Plans.Pin(uid, comp, number);
        (p.PixelX, p.PixelY) = (x, y);
        return p;
    }

    [Theory]
    [InlineData(WelvalixSequencePrimaryDirection.LeftToRight, false, "r2a r2b t1 r1a r1b u1")]
    [InlineData(WelvalixSequencePrimaryDirection.LeftToRight, true, "r1a r1b t1 r2a r2b u1")]
    [InlineData(WelvalixSequencePrimaryDirection.RightToLeft, false, "u1 r2a r2b t1 r1a r1b")]
    [InlineData(WelvalixSequencePrimaryDirection.TopToBottom, false, "t1 r2a r2b u1 r1a r1b")]
    public void Sequence_sort_walks_strips_and_keeps_components_together(WelvalixSequencePrimaryDirection direction, bool secondaryDescending, string expected)
    {
        // Two 500-px strips on a 1000 × 1000 image; R2's pin 2 lies far away but follows pin 1.
        var plan = new WelvalixPlanFile
        {
            Pins =
            {
                At("u1", "U1", 1, 700, 50), At("r1b", "R1", 2, 120, 600), At("r1a", "R1", 1, 100, 600),
                At("t1", "", 0, 200, 300), At("r2a", "R2", 1, 300, 100), At("r2b", "R2", 2, 900, 900),
            },
        };

        // Trace for LeftToRight: 0.5 × 1000 cuts the image into a left and a right strip. The left
        // strip holds R2 (y 100), T1 (y 300) and R1 (y 600), walked by y; the right strip holds
        // U1. Descending reverses the y walk, and TopToBottom cuts by y and walks by x instead.
        WelvalixPinSequenceSort.SortInPlace(plan, 1000, 1000, 0.5, direction, secondaryDescending);

        // R1's pins were listed pin 2 first, yet come out r1a, r1b: a component's pins stay
        // together in pin-number order.
        Assert.Equal(expected, string.Join(" ", plan.Pins.Select(p => p.Uid)));
        // The sort rewrites Sequence to mirror the new pin order, numbered from 1 with no gaps.
        Assert.Equal(plan.Pins.Select(p => p.Uid), plan.Sequence.Select(s => s.Uid));
        Assert.Equal(Enumerable.Range(1, 6), plan.Sequence.Select(s => s.Sequence));
    }

    [Fact]
    public void Segmented_bus_sorts_each_domain_behind_its_gnd_pin_and_classifies_pins_alike()
    {
        // Two GND plates (GND-B listed first), R1 on GND-B, R2 with no domain, and a loose pin.
        var plan = new WelvalixPlanFile
        {
            Components =
            {
                new() { Uid = "GB", Name = "GND-B" }, new() { Uid = "GA", Name = "GND-A" },
                new() { Uid = "R1", Name = "R1", CommonDomain = "GB" }, new() { Uid = "R2", Name = "R2" },
            },
            Pins =
            {
                At("r1", "R1", 1, 100, 100), At("gb", "GB", 1, 900, 900), At("r2", "R2", 1, 200, 100),
                At("ga", "GA", 1, 800, 800), At("x", "", 0, 50, 50),
            },
        };
        // Pins gb and ga, on the two GND plates, become Common pins.
        plan.Pins[1].Kind = plan.Pins[3].Kind = WelvalixPlanPinKind.Common;

        // A fraction of 1.0 makes a single strip, so pins inside a domain are walked purely left
        // to right.
        WelvalixPinSequenceSort.SortInPlace(plan, 1000, 1000, 1.0, WelvalixSequencePrimaryDirection.LeftToRight);

        // GA's domain comes first although GB is listed first. Its Common pin leads, followed by x
        // (x = 50) and r2 (x = 200), which resolve to GA below. GB follows with gb, then r1.
        Assert.Equal(new[] { "ga", "x", "r2", "gb", "r1" }, plan.Pins.Select(p => p.Uid));
        Assert.Equal(new[] { "GA", "GB" }, WelvalixDomainPins.AllDomainsOrdered(plan));
        // R1 keeps its own domain. R2, a loose pin's empty component and GA itself all resolve to
        // GA, the first domain in order.
        Assert.Equal(new[] { "GB", "GA", "GA", "GA" }, new[] { "R1", "R2", "", "GA" }.Select(c => WelvalixDomainPins.EffectiveDomainOf(plan, c)));
        // InDomain lists pin uids with the domain's GND pin first.
        Assert.Equal(new[] { "gb", "r1" }, WelvalixDomainPins.InDomain(plan, "GB"));
    }

    [Fact]
    public void Short_scan_marks_pins_whose_golden_is_a_short_and_clears_stale_marks()
    {
        // Pin s has a 0.002 V / 0.005 A = 0.4 Ω golden, below the 10 Ω threshold. Pin r has the 1
        // kΩ golden, and pin n has none.
        var plan = new WelvalixPlanFile
        {
            Pins =
            {
                Plans.Pin("s", "U1", 1, Plans.Golden(Curves.Sine(0.002, 0.005))),
                Plans.Pin("r", "U1", 2, Plans.Golden(Curves.Resistor())),
                Plans.Pin("n", "U1", 3),
            },
        };
        // A stale mark on the pin without a golden, which the scan must clear.
        plan.Pins[2].SkipShort = true;

        var result = WelvalixShortScan.MarkShorts(plan, thresholdOhms: 10);

        // The plan holds two goldens and one short among them, giving the (2, 1) result expected.
        Assert.Equal(new WelvalixShortScanResult(2, 1), result);
        Assert.Equal(new[] { true, false, false }, plan.Pins.Select(p => p.SkipShort));
        // Only pin s carries a mark at this point, so clearing reports one.
        Assert.Equal(1, WelvalixShortScan.ClearShorts(plan));
        Assert.DoesNotContain(plan.Pins, p => p.SkipShort);
    }
}
