/*
 * Splits one readout segment into a value part and a unit part so they can be styled separately.
 * It tries three cases in order. An arrow makes the whole text the value. Otherwise the text
 * splits at its first whitespace. Failing that, a leading sign, digits and at most one decimal
 * point are scanned, and the split falls before a letter, µ or Ω that follows them. When none of
 * these applies, the whole trimmed text is the value and the unit is empty.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Splits a single Readout segment (e.g. "298.5 K", "10 pA", "OK") into its
/// numeric prefix and unit suffix so the value and unit parts can be
/// rendered in distinct visual sizes.
///
/// Strategy:
///   1. A whitespace-separated segment splits at the first whitespace.
///   2. Word-like statuses ("OK", "OPEN", "SHORT", "SWEEPING", etc.) — no
///      parseable numeric prefix and no whitespace-separated unit — return
///      value=input, unit="" so the caller doesn't fragment them.
///   3. Multi-arrow forms are NOT split here; the tokenizer calls this on each
///      individual arrow segment.
///
/// Pure parsing — no UI types, no I/O, no state.
///
/// REQUIREMENTS §A.17 Resolution and Averaging indicators — sub-element
/// font-size distinction enables the "value prominent, unit small" hierarchy.
/// REQUIREMENTS §A.18 Readout styling — multi-arrow and staged-arrow renders
/// require the value/unit split as a precondition.
/// </summary>
public static class ReadoutValueSplitter
{
    /// <summary>
    /// Returns (value, unit) for the given segment.
    /// value: leading numeric portion (sign + digits + decimal).
    /// unit: trailing unit portion (leading whitespace trimmed). Empty if
    /// the input has no numeric prefix or no unit suffix.
    /// </summary>
    public static (string value, string unit) Split(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return ("", "");

        // Trimming first means a whitespace index found later can never be 0, only positive or -1.
        var trimmed = raw.Trim();

        // Multi-segment value (contains arrow). Treat the whole thing as the
        // value half — caller is responsible for tokenising on the arrow first.
        if (trimmed.Contains('→'))
            return (trimmed, "");

        // This split does not require a numeric prefix: "OVER RANGE" gives ("OVER", "RANGE"), and
        // "298.5  K" gives ("298.5", "K") once TrimStart removes the extra space.
        var space = IndexOfWhitespace(trimmed);
        if (space > 0)
        {
            var value = trimmed.Substring(0, space);
            // Only the first whitespace splits, so in "1.5 m s" the unit keeps its inner space and
            // becomes "m s".
            var unit = trimmed.Substring(space + 1).TrimStart();
            return (value, unit);
        }

        // No whitespace. Word statuses go fully to value. Otherwise try to
        // find a leading numeric run-on unit (e.g. "10pA", "-3.14V").
        var i = 0;
        if (i < trimmed.Length)
        {
            // At most one leading sign is skipped, and it stays part of the value because the
            // final substring starts at index 0.
            if (trimmed[i] == '-' || trimmed[i] == '+') i++;
        }

        // sawDigit separates a real number from a sign followed by letters: "-OVER" scans no
        // digit, so it falls through to the whole-value return.
        var sawDigit = false;
        var sawDecimal = false;
        while (i < trimmed.Length)
        {
            var c = trimmed[i];
            if (c >= '0' && c <= '9')
            {
                sawDigit = true;
                i++;
            }
            else if (c == '.' && !sawDecimal)
            {
                sawDecimal = true;
                i++;
            }
            else
            {
                break;
            }
        }

        // If we parsed a numeric core followed by a non-whitespace remainder,
        // split before that remainder. e.g. "10pA" → ("10", "pA"). To avoid
        // misclassifying word codes that begin with a letter (e.g. "-OVER"),
        // require the unit start character to be a letter or a common unit
        // glyph (µ / Ω).
        if (sawDigit && i < trimmed.Length && IsUnitStartChar(trimmed[i]))
        {
            var unit = trimmed.Substring(i);
            // Defensive: do not split an X-suffixed number like "1X" — single-
            // character "X" alone is a status term, not a unit.
            if (unit.Length == 1 && (unit[0] == 'x' || unit[0] == 'X'))
                return (trimmed, "");
            return (trimmed.Substring(0, i), unit);
        }

        // Covers word statuses such as "OK", bare numbers such as "42", and digits followed by a
        // non-unit character such as "5%".
        return (trimmed, "");
    }

    /// <summary>
    /// Uses char.IsWhiteSpace, so tabs and other Unicode spaces split too, not just the ASCII
    /// space.
    /// </summary>
    private static int IndexOfWhitespace(string s)
    {
        for (var i = 0; i < s.Length; i++)
            if (char.IsWhiteSpace(s[i]))
                return i;
        return -1;
    }

    /// <summary>
    /// µ and Ω are letters to char.IsLetter already, so the explicit comparisons make no difference
    /// to the result.
    /// </summary>
    private static bool IsUnitStartChar(char c) =>
        char.IsLetter(c) || c == 'µ' || c == 'Ω';
}
