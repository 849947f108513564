/*
 * Gives, for each component shape, the ordered pin numbers the user must click;
 * WelvalixComponentInterpolator pairs these with the clicked coordinates position by position.
 * AnchorPins covers the fixed shapes and validates their pin counts. RectAnchorPins covers
 * four-sided parts with two side lengths, and GridAnchorPins covers row-by-row matrices. Each side
 * or row contributes its first and last pin as a consecutive pair, so anchors [2k] and [2k+1]
 * always bound one straight run; the interpolator relies on this pairing.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;

/// <summary>
/// Per-shape clickable-point sets for the Add-Component wizard.
///
/// ADR_AF_0008 §3 shrank each multi-pin shape's
/// click set to the verified set of non-collinear anchors the
/// <see cref="WelvalixComponentInterpolator"/> then expands linearly into the full
/// per-pin layout. The user clicks 2 anchor points per side (DIP: 4 anchors —
/// 2 per side; QFP: 8 anchors — 2 per side); intermediate pins are linear-
/// interpolated at Create time, never clickable on-canvas. Click counts drop
/// from ~N pins to a fixed small number regardless of pin count.
///
/// Pin-count space:
/// SinglePin = 1, TwoPin = 2, DIP = 4..48 even, QFP = 32..208 per listed values,
/// Connector = 3..96, Common = 1.
/// </summary>
public static class WelvalixComponentTemplate
{
    /// <summary>
    /// The clickable anchor pins for a given shape + pin count, in the ORDER the
    /// wizard captures them (and therefore the order the
    /// <see cref="WelvalixComponentInterpolator"/> expects to receive coordinates):
    /// SinglePin: [1]; TwoPin: [1,2]; ThreePin: [1,2,3]; FourPin: [1,2,3,4];
    /// FivePin: [1,2,3,4,5]; Common: [1];
    /// DIP: [B1(pin 1), B2(pin half), B3(pin half+1), B4(pin N)];
    /// QFP: [B1(pin 1), B2(pin pps), B3(pin pps+1), B4(pin 2pps), B5(pin 2pps+1),
    ///       B6(pin 3pps), B7(pin 3pps+1), B8(pin N)];
    /// Connector: [B1(pin 1), B2(pin N)];
    /// ConnectorFree: never reaches this method (the wizard runs in freeform mode
    /// — no anchor set, no sweep — Create is enabled at zero clicks).
    ///
    /// Numbering is strict CCW from Pin 1, anchored at the physical first pin
    /// (matches the canvas's pinOrigin anchor + ApplyPixelsToState orientation
    /// funnel — the user's contract: Pin 1 sits at the
    /// component's pin-1 marker and the numbering flows CCW from there).
    /// DIP intermediate pins live ALONG the side's line; QFP intermediate pins ride
    /// the side's linear segment too. Connector follows the same linear-along-line
    /// rule (A→B linear); freeform Connector skips this method entirely and records
    /// the drawn locus directly (ADR_AF_0020).
    /// </summary>
    public static int[] AnchorPins(WelvalixComponentShape shape, int pinCount)
    {
        switch (shape)
        {
            // The discrete shapes accept only the one pin count their name gives and list every
            // pin as an anchor, so the interpolator copies the clicks through unchanged.
            case WelvalixComponentShape.SinglePin:
                if (pinCount != 1)
                {
                    throw new ArgumentException("SinglePin requires pinCount == 1.", nameof(pinCount));
                }
                return new[] { 1 };

            // Common returns [1] without checking pinCount, unlike SinglePin.
            case WelvalixComponentShape.Common:
                return new[] { 1 };

            case WelvalixComponentShape.TwoPin:
                if (pinCount != 2)
                {
                    throw new ArgumentException("TwoPin requires pinCount == 2.", nameof(pinCount));
                }
                return new[] { 1, 2 };

            case WelvalixComponentShape.ThreePin:
                if (pinCount != 3)
                {
                    throw new ArgumentException("ThreePin requires pinCount == 3.", nameof(pinCount));
                }
                return new[] { 1, 2, 3 };

            case WelvalixComponentShape.FourPin:
                if (pinCount != 4)
                {
                    throw new ArgumentException("FourPin requires pinCount == 4.", nameof(pinCount));
                }
                return new[] { 1, 2, 3, 4 };

            case WelvalixComponentShape.FivePin:
                if (pinCount != 5)
                {
                    throw new ArgumentException("FivePin requires pinCount == 5.", nameof(pinCount));
                }
                return new[] { 1, 2, 3, 4, 5 };

            case WelvalixComponentShape.DIP:
            {
                if (pinCount < 4 || pinCount % 2 != 0)
                {
                    throw new ArgumentException("DIP requires an even pinCount >= 4.", nameof(pinCount));
                }
                // Example: 14 pins give half 7 and anchors [1, 7, 8, 14], the first and last pin
                // of each side.
                var half = pinCount / 2;
                return new[] { 1, half, half + 1, pinCount };
            }

            case WelvalixComponentShape.QFP:
            {
                // Example: 32 pins give pps 8 and anchors [1, 8, 9, 16, 17, 24, 25, 32]. With
                // pinCount 4, pps is 1, so both anchors of each side name the same pin and [1, 1,
                // 2, 2, 3, 3, 4, 4] is returned.
                if (pinCount < 4 || pinCount % 4 != 0)
                {
                    throw new ArgumentException("QFP requires pinCount divisible by 4 and >= 4.", nameof(pinCount));
                }
                var pps = pinCount / 4;
                return new[] { 1, pps, pps + 1, 2 * pps, 2 * pps + 1, 3 * pps, 3 * pps + 1, pinCount };
            }

            case WelvalixComponentShape.Connector:
                // Any count of 2 or more maps to just the two end anchors, so even a 96-pin
                // connector needs only two clicks.
                if (pinCount < 2)
                {
                    throw new ArgumentException("Connector requires pinCount >= 2.", nameof(pinCount));
                }
                return new[] { 1, pinCount };

            case WelvalixComponentShape.ConnectorFree:
                // Freeform — the wizard does NOT use this anchor set; the path is
                // freehand and the file records the drawn locus directly. The
                // Interpolate path catches this earlier, so reaching here is
                // a programmer error.
                throw new InvalidOperationException("ConnectorFree has no fixed anchor set — wizard runs in freeform mode.");

            // IcRect needs a side split that this signature cannot carry, so callers must use
            // RectAnchorPins. Passing IcRect to Interpolate reaches this throw.
            case WelvalixComponentShape.IcRect:
                throw new InvalidOperationException("IcRect requires firstSideCount — use RectAnchorPins.");

            default:
                throw new ArgumentOutOfRangeException(nameof(shape));
        }
    }

    /// <summary>
    /// The 8 clickable anchor pins for a 4-sided rect IC whose sides are NOT
    /// necessarily equal: <paramref name="totalPins"/> total, the sides alternating
    /// <paramref name="firstSideCount"/> and <c>totalPins / 2 - firstSideCount</c>
    /// pins. Returned in click order, strict CCW from Pin 1: each side contributes
    /// its first and last pin.
    ///
    /// The general routine the wizard awaits for the <c>.75</c> / <c>1.25</c>
    /// size-variant rects: when all sides are equal
    /// (<paramref name="firstSideCount"/> == totalPins / 4) it matches the square
    /// QFP anchor bank.
    /// </summary>
    public static int[] RectAnchorPins(int totalPins, int firstSideCount)
    {
        // totalPins must be even because the two side lengths each appear twice, on opposite
        // sides, so together they make totalPins / 2. An odd total would leave a pin over.
        if (totalPins < 8 || (totalPins % 2) != 0)
        {
            throw new ArgumentException("totalPins must be an even integer >= 8.", nameof(totalPins));
        }
        var secondSideCount = (totalPins / 2) - firstSideCount;
        // Each side needs at least 2 pins so its two anchors are different pins. With totalPins 8
        // this allows only firstSideCount 2, giving four sides of 2.
        if (firstSideCount < 2 || secondSideCount < 2)
        {
            throw new ArgumentException(
                $"firstSideCount {firstSideCount} produces secondSideCount {secondSideCount}; both must be >= 2.",
                nameof(firstSideCount));
        }
        // Side ends: side 1 ends at firstSideCount, side 2 at +secondSideCount,
        // side 3 at +firstSideCount, side 4 at totalPins.
        var firstEnd = firstSideCount;
        // Example: totalPins 10 with firstSideCount 3 gives secondSideCount 2 and side ends 3, 5
        // and 8, so the anchors are [1, 3, 4, 5, 6, 8, 9, 10].
        var secondEnd = firstSideCount + secondSideCount;
        var thirdEnd = (2 * firstSideCount) + secondSideCount;
        return new[] { 1, firstEnd, firstEnd + 1, secondEnd, secondEnd + 1, thirdEnd, thirdEnd + 1, totalPins };
    }

    /// <summary>
    /// The 2N clickable anchor pins for a ROW-MAJOR <paramref name="rows"/> ×
    /// <paramref name="cols"/> rectangular matrix (the atlas auto-pack manifest).
    /// <paramref name="rows"/> >= 1 (1 = a plain <paramref name="cols"/>-pin
    /// strip); <paramref name="cols"/> >= 2. Totals 2*R.
    ///
    /// Click order: row 0 takes anchors [0]=(pin 1, top-left) then [1]=(pin cols, top-right);
    /// row d takes anchors [2d]=(pin d*cols+1) then [2d+1]=(pin (d+1)*cols); the last row takes
    /// anchors [2R-2] and [2R-1]. Numbering continues row-major (pin = row*cols + col + 1).
    /// Same anchors-then-interpolate contract as RectAnchorPins / InterpolateGrid.
    /// </summary>
    public static int[] GridAnchorPins(int rows, int cols)
    {
        // These limits match InterpolateGrid's own checks, so an anchor list accepted here has the
        // length that method expects.
        if (rows < 1)
        {
            throw new ArgumentException("rows must be >= 1.", nameof(rows));
        }
        if (cols < 2)
        {
            throw new ArgumentException("cols must be >= 2.", nameof(cols));
        }
        // Example: rows 3, cols 4 give anchors [1, 4, 5, 8, 9, 12]; each pair is one row's first
        // and last pin.
        var anchors = new int[2 * rows];
        for (var d = 0; d < rows; d++)
        {
            // Row d spans its cols-pin run; its two clickable corners are the run's
            // first pin (d*cols+1) and last pin ((d+1)*cols).
            var pinStart = (d * cols) + 1;
            var pinEnd = (d + 1) * cols;
            anchors[2 * d] = pinStart;
            anchors[(2 * d) + 1] = pinEnd;
        }
        return anchors;
    }
}
