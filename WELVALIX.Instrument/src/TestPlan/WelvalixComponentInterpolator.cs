/*
 * Turns the few anchor points clicked in the wizard into a full numbered list of pin positions.
 * Each entry point first checks the coordinate count against the matching anchor list from
 * WelvalixComponentTemplate. It then hands each side or row to AddSide, which spaces pins evenly
 * on the straight line between two anchors and appends them with consecutive numbers. Every path
 * appends in ascending pin order, so entry i holds pin i+1 and coordinates are read in pairs in
 * the template's click order.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;
using System.Collections.Generic;

/// <summary>
/// Linear-segment interpolator over validated component anchor placements.
///
/// The wizard captures 2 anchor clicks per DIP/QFP/connector side (and 2 anchor
/// clicks total for a 2-pin), then calls <see cref="Interpolate"/> on Create to
/// fill every intermediate pin on the wire.
///
/// Pin numbering within a side: DIP left side is top-to-bottom; right side is
/// bottom-to-top (CCW from pin 1 — Pin 1 is at the B1 anchor, NOT B2). QFP sides
/// are CCW with B1 at the side's CCW-most endpoint so Pin 1 sits there. Connector
/// is single-side linear A→B.
///
/// Free of WPF so the dotnet-test net8.0 cell can exercise it.
/// </summary>
public static class WelvalixComponentInterpolator
{
    /// <summary>
    /// Produce the full per-pin list for a component of the given <paramref name="shape"/>
    /// and <paramref name="pinCount"/>, given the captured anchor coordinates in
    /// anchor order (the order produced by
    /// <see cref="WelvalixComponentTemplate.AnchorPins(WelvalixComponentShape, int)"/>):
    /// <list type="number">
    ///   <item><description>SinglePin / TwoPin / ThreePin / FourPin / FivePin: just the anchor placements verbatim (one entry per pin).</description></item>
    ///   <item><description>DIP / QFP / Connector: 2 anchors per linear segment × N segments, linear-interpolate intermediates.</description></item>
    ///   <item><description>ConnectorFree: every captured point verbatim, numbered in click order.</description></item>
    /// </list>
    ///
    /// <paramref name="anchorCoords"/> length must equal the shape's anchor count.
    /// </summary>
    public static IReadOnlyList<(int PinNumber, double PixelX, double PixelY)> Interpolate(
        WelvalixComponentShape shape,
        int pinCount,
        IReadOnlyList<(double X, double Y)> anchorCoords)
    {
        // ConnectorFree is handled before AnchorPins is called, because AnchorPins throws for that
        // shape. Any number of points is accepted, including none, and they are numbered 1, 2, 3
        // in click order.
        if (shape == WelvalixComponentShape.ConnectorFree)
        {
            var freeResult = new List<(int, double, double)>(anchorCoords.Count);
            for (var i = 0; i < anchorCoords.Count; i++)
            {
                freeResult.Add((i + 1, anchorCoords[i].X, anchorCoords[i].Y));
            }
            return freeResult;
        }

        // AnchorPins also validates pinCount for the shape. It throws ArgumentException, or
        // InvalidOperationException for IcRect, before any pin is produced.
        var anchorPins = WelvalixComponentTemplate.AnchorPins(shape, pinCount);
        if (anchorCoords.Count != anchorPins.Length)
        {
            throw new ArgumentException(
                $"Expected {anchorPins.Length} anchor coords for {shape} {pinCount}, got {anchorCoords.Count}.",
                nameof(anchorCoords));
        }

        // pinCount is only a capacity hint here; the discrete shapes produce exactly one entry per
        // anchor coordinate.
        var result = new List<(int, double, double)>(pinCount);
        switch (shape)
        {
            case WelvalixComponentShape.SinglePin:
            case WelvalixComponentShape.TwoPin:
            case WelvalixComponentShape.ThreePin:
            case WelvalixComponentShape.FourPin:
            case WelvalixComponentShape.FivePin:
                for (var i = 0; i < anchorCoords.Count; i++)
                {
                    result.Add((i + 1, anchorCoords[i].X, anchorCoords[i].Y));
                }
                break;

            case WelvalixComponentShape.Connector:
                // Example: 5 pins from (0, 0) to (40, 0) give pins 1 to 5 at x = 0, 10, 20, 30,
                // 40.
                AddSide(result, 1, pinCount, anchorCoords[0], anchorCoords[1]);
                break;

            case WelvalixComponentShape.DIP:
            {
                // Example: pinCount 8 gives half 4, so anchors 0 and 1 bound pins 1 to 4 and
                // anchors 2 and 3 bound pins 5 to 8. AnchorPins has already rejected odd counts,
                // so integer division loses no pin.
                var half = pinCount / 2;
                // Side 1: pins 1..half, anchors B1..B2.
                AddSide(result, 1, half, anchorCoords[0], anchorCoords[1]);
                // Side 2 (CCW record order): pins half+1..N, so Pin half+1 sits at the
                // B3 anchor and Pin N at B4 — both ends land exactly on the verified
                // anchors.
                AddSide(result, half + 1, pinCount, anchorCoords[2], anchorCoords[3]);
                break;
            }

            case WelvalixComponentShape.QFP:
            {
                // Example: 32 pins give pps 8 and sides 1–8, 9–16, 17–24 and 25–32, each bounded
                // by its own anchor pair in click order. The last side ends at pinCount, which
                // equals 4 × pps because AnchorPins requires divisibility by 4.
                var pps = pinCount / 4;
                AddSide(result, 1, pps, anchorCoords[0], anchorCoords[1]);
                AddSide(result, pps + 1, 2 * pps, anchorCoords[2], anchorCoords[3]);
                AddSide(result, 2 * pps + 1, 3 * pps, anchorCoords[4], anchorCoords[5]);
                AddSide(result, 3 * pps + 1, pinCount, anchorCoords[6], anchorCoords[7]);
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Interpolate a possibly-UNEQUAL-sides 4-sided rect IC (the
    /// .75 / 1.25 size-variant path). <paramref name="totalPins"/> total; the sides
    /// alternate <paramref name="firstSideCount"/> and
    /// <c>totalPins/2 − firstSideCount</c> pins.
    ///
    /// <paramref name="anchorCoords"/> length must equal
    /// <see cref="WelvalixComponentTemplate.RectAnchorPins"/>'s count (8). Numbering is
    /// CCW from pin 1 over all four sides: each side's pins run linearly from its
    /// first anchor (<c>[2s]</c>) to its second anchor (<c>[2s+1]</c>), so physical
    /// pin 1 sits at anchors[0] and the last pin at anchors[7].
    /// </summary>
    public static IReadOnlyList<(int PinNumber, double PixelX, double PixelY)> InterpolateRect(
        int totalPins,
        int firstSideCount,
        IReadOnlyList<(double X, double Y)> anchorCoords)
    {
        // RectAnchorPins validates totalPins and firstSideCount and throws before any pin is
        // built. When it succeeds it always returns 8 anchors, so the check below tests the
        // caller's coordinate count.
        var anchorPins = WelvalixComponentTemplate.RectAnchorPins(totalPins, firstSideCount);
        if (anchorCoords.Count != anchorPins.Length)
        {
            throw new ArgumentException(
                $"Expected {anchorPins.Length} anchor coords for {totalPins}-pin rect (first-side {firstSideCount}), got {anchorCoords.Count}.",
                nameof(anchorCoords));
        }

        var firstSide = firstSideCount;
        // Example: totalPins 10 with firstSideCount 3 gives secondSide 2, so the sides hold pins
        // 1–3, 4–5, 6–8 and 9–10. Sides one and three share one count, and sides two and four
        // share the other.
        var secondSide = totalPins / 2 - firstSideCount;
        var result = new List<(int, double, double)>(totalPins);
        AddSide(result, 1, firstSide, anchorCoords[0], anchorCoords[1]);
        AddSide(result, firstSide + 1, firstSide + secondSide, anchorCoords[2], anchorCoords[3]);
        AddSide(result, firstSide + secondSide + 1, (2 * firstSide) + secondSide, anchorCoords[4], anchorCoords[5]);
        AddSide(result, (2 * firstSide) + secondSide + 1, totalPins, anchorCoords[6], anchorCoords[7]);
        return result;
    }

    /// <summary>
    /// Linear-interpolate a ROW-MAJOR <paramref name="rows"/> × <paramref name="cols"/>
    /// rectangular matrix from its 2N row-end corners
    /// (<see cref="WelvalixComponentTemplate.GridAnchorPins"/>). One segment per row:
    /// anchors <c>[2d]</c>→<c>[2d+1]</c> give row <c>d</c>; its <paramref name="cols"/>
    /// pins step linearly via the shared <see cref="AddSide"/> helper. Numbering is
    /// row-major: pin = row * cols + col + 1.
    /// </summary>
    public static IReadOnlyList<(int PinNumber, double PixelX, double PixelY)> InterpolateGrid(
        int rows,
        int cols,
        IReadOnlyList<(double X, double Y)> anchorCoords)
    {
        // These are the same limits GridAnchorPins checks, repeated because this method takes
        // coordinates directly. A single row is allowed and lays out like a connector strip.
        if (rows < 1)
        {
            throw new ArgumentException("rows must be >= 1.", nameof(rows));
        }
        if (cols < 2)
        {
            throw new ArgumentException("cols must be >= 2.", nameof(cols));
        }
        var expected = 2 * rows;
        if (anchorCoords.Count != expected)
        {
            throw new ArgumentException(
                $"Expected {expected} anchor coords for {rows}x{cols} grid, got {anchorCoords.Count}.",
                nameof(anchorCoords));
        }

        var result = new List<(int, double, double)>(rows * cols);
        for (var d = 0; d < rows; d++)
        {
            var start = anchorCoords[2 * d];
            var end = anchorCoords[2 * d + 1];
            // Example: rows 2, cols 3 give row 0 pins 1–3 from anchors 0 and 1, and row 1 pins 4–6
            // from anchors 2 and 3.
            var pinStart = d * cols + 1;
            var pinEnd = (d + 1) * cols;
            AddSide(result, pinStart, pinEnd, start, end);
        }
        return result;
    }

    /// <summary>
    /// Appends pins pinStart to pinEnd evenly spaced from a to b, both ends inclusive, so the first
    /// and last pins land exactly on the anchors; t runs from 0 to 1 in steps of 1/(span−1).
    /// Example: span 4 from (0, 0) to (30, 0) gives t = 0, 1/3, 2/3, 1 and x = 0, 10, 20, 30. If
    /// pinEnd is below pinStart, span is zero or less and nothing is appended.
    /// </summary>
    private static void AddSide(
        List<(int, double, double)> pins,
        int pinStart,
        int pinEnd,
        (double X, double Y) a,
        (double X, double Y) b)
    {
        var span = pinEnd - pinStart + 1;
        for (var i = 0; i < span; i++)
        {
            // Linear interpolation from a to b; for a 1-pin side, t=0 → a.
            var t = span == 1 ? 0.0 : (double)i / (span - 1);
            var x = a.X + (t * (b.X - a.X));
            var y = a.Y + (t * (b.Y - a.Y));
            pins.Add((pinStart + i, x, y));
        }
    }
}
