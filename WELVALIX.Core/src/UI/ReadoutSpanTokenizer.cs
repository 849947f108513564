/*
 * Turns a raw readout string into an ordered token list for per-span styling. It cuts the string
 * at every arrow and passes each trimmed piece to ReadoutValueSplitter.Split, which returns a
 * value and a unit. Each non-empty half becomes a Number or Unit token, and a fixed Separator
 * token goes between pieces. A blank input returns an empty list.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Splits a multi-arrow Readout string into per-segment <see cref="ReadoutToken"/>s,
/// each segment split into a leading <see cref="ReadoutTokenKind.Number"/> and a
/// trailing <see cref="ReadoutTokenKind.Unit"/> via
/// <see cref="ReadoutValueSplitter.Split"/>. <see cref="ReadoutTokenKind.Separator"/>
/// tokens carry a canonical ` → ` between segments (so join-order is
/// preserved, REQUIREMENTS §A.18 "→ arrows preserved in order").
///
/// A single-segment input (no arrow) produces exactly one Number+Unit pair (or
/// just Number if the segment has no unit, e.g. an out-of-range value token).
///
/// Pure-parsing logic only; no UI types, no UI state. The resulting token
/// list drives per-span styling.
/// </summary>
public static class ReadoutSpanTokenizer
{
    public static IReadOnlyList<ReadoutToken> Tokenize(string raw)
    {
        var tokens = new List<ReadoutToken>();
        if (string.IsNullOrWhiteSpace(raw))
            return tokens;

        // Split on the multi-arrow separator. We normalise the separator to a
        // single " → " literal so re-joining round-trips.
        var segments = raw.Trim().Split('→');
        // The loop index drives separator placement, so an empty piece still contributes its
        // separator: "→ 5 K" becomes Separator, Number "5", Unit "K".
        for (var i = 0; i < segments.Length; i++)
        {
            var segment = segments[i].Trim();
            // A piece that is empty after trimming adds no Number or Unit token, but the separator
            // check below still runs for it.
            if (segment.Length > 0)
            {
                // The segment contains no arrow here, so the splitter's whole-value branch for
                // arrow text is never taken from this call.
                var (value, unit) = ReadoutValueSplitter.Split(segment);
                if (!string.IsNullOrEmpty(value))
                    tokens.Add(new ReadoutToken(ReadoutTokenKind.Number, value));
                if (!string.IsNullOrEmpty(unit))
                    tokens.Add(new ReadoutToken(ReadoutTokenKind.Unit, unit));
            }

            // Re-insert the arrow between segments. We emit exactly ` → ` to
            // produce a canonical separator regardless of the input whitespace.
            if (i < segments.Length - 1)
                tokens.Add(new ReadoutToken(ReadoutTokenKind.Separator, " → "));
        }

        return tokens;
    }
}
