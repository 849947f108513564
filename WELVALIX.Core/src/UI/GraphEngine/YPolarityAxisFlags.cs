/*
 * Turns a Y-polarity name plus an invert flag into four axis flags; exactly one of top, right and
 * bottom is set for every input, and only "Negative" passes invert through.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Pure helper that computes the (ShowTop, ShowRight, ShowBottom, FlipLeft) tuple
/// used by the graph when the Y-Polarity selection changes.
/// </summary>
public static class YPolarityAxisFlags
{
    // Decision table:
    //   "Positive" → ShowRight only.
    //   "Negative" → ShowBottom, FlipLeft follows invert.
    //   anything else → ShowTop only.
    public static (bool showTop, bool showRight, bool showBottom, bool flipLeft) Compute(
        string polarity, bool invert)
    {
        // Matching is exact and case-sensitive, so "positive" or null takes the default.
        return polarity switch
        {
            "Positive"   => (false, true,  false, false),

            "Negative"   => (false, false, true,  invert),

            // Any other or legacy string falls back to the default mapping.
            _            => (true,  false, false, false)
        };
    }
}
