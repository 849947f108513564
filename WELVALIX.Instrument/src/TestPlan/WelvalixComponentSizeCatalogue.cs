/*
 * Lists, per shape, every pin count the wizard may offer and accept. Each call builds a new array,
 * except that the freeform connector gets the shared empty array from Array.Empty.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;
using System.Collections.Generic;

/// <summary>
/// Legal pin-count catalogue for each <see cref="WelvalixComponentShape"/>. The wizard
/// draws the combo from this and refuses to Create on an off-catalogue value.
///
/// DIP 4..48 even, Connector 3..96, QFP per the listed values, Common 1.
/// </summary>
public static class WelvalixComponentSizeCatalogue
{
    /// <summary>
    /// The closed list of legal pin counts for <paramref name="shape"/>.
    /// 1/2/3/4/5 for the discrete passive shapes; even 4..48 for DIP;
    /// the listed QFP values (32, 44, 48, 52, 64, 80, 100, 128, 144, 160, 176, 208);
    /// the full IcRect palette (8, 10, 12, 14, 16, 20, 24, 28, 32, 40, 44, 48, 52,
    /// 56, 64, 80, 100, 128, 144, 160, 176, 208); the full Connector palette (3..96,
    /// any integer from 3 up to the 96-pin catalogue ceiling); none for
    /// ConnectorFree; 1 for Common.
    /// </summary>
    public static int[] ValidPinCounts(WelvalixComponentShape shape)
    {
        // Shapes without a case, including any enum values added later, throw
        // ArgumentOutOfRangeException rather than returning an empty list. An empty result
        // therefore means only the freeform connector.
        switch (shape)
        {
            case WelvalixComponentShape.SinglePin: return new[] { 1 };
            case WelvalixComponentShape.TwoPin: return new[] { 2 };
            case WelvalixComponentShape.ThreePin: return new[] { 3 };
            case WelvalixComponentShape.FourPin: return new[] { 4 };
            case WelvalixComponentShape.FivePin: return new[] { 5 };
            case WelvalixComponentShape.DIP:
            {
                var list = new List<int>();
                // Steps by 2 from 4 through 48 inclusive, giving 23 counts (4, 6, 8 … 48). Every
                // value is even, as AnchorPins requires for DIP.
                for (var v = 4; v <= 48; v += 2)
                {
                    list.Add(v);
                }
                return list.ToArray();
            }
            // Every listed QFP count divides by 4, which AnchorPins needs in order to split the
            // pins evenly over four sides.
            case WelvalixComponentShape.QFP:
                return new[] { 32, 44, 48, 52, 64, 80, 100, 128, 144, 160, 176, 208 };
            case WelvalixComponentShape.IcRect:
                // The FULL rect-IC palette — every factory-
                // producible rectangular IC (SOIC / TSSOP / SOT-23-5 / SOT-23-6 /
                // TSOT-23-8 / MSOP / SON / QSOP). The wizard must accept each of
                // these or the user physically cannot author the new avatar via the
                // GUI. This set was widened to add 10 (SOT-23-5 /
                // SOT-23-6, the .75 size-variant path) and 12 (SOT-23-8 / TSOT-23-8,
                // the 1.25 size-variant path), then 14 and 28 — closing
                // the userguide-documented list gap.
                return new[] { 8, 10, 12, 14, 16, 20, 24, 28, 32, 40, 44, 48, 52, 56, 64, 80, 100, 128, 144, 160, 176, 208 };
            case WelvalixComponentShape.Connector:
            {
                // Any integer from 3 up to the 96-pin catalogue ceiling.
                var list = new List<int>();
                // Covers 3 through 96 inclusive, 94 values in all.
                for (var v = 3; v <= 96; v++)
                {
                    list.Add(v);
                }
                return list.ToArray();
            }
            case WelvalixComponentShape.ConnectorFree:
                // Freeform point-list — no fixed catalogue.
                return Array.Empty<int>();
            // Common is a single-anchor reservation and always takes exactly one pin.
            case WelvalixComponentShape.Common: return new[] { 1 };
            default:
                throw new ArgumentOutOfRangeException(nameof(shape));
        }
    }
}
