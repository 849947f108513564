/*
 * Rewrites instrument-relative channel labels and computes channel numbering for instrument rows.
 * DeriveFamilyTag, ApplyChannelOffset and ExtractPhysicalChannelDigit each work on one string; the
 * last two key on the first "Ch.<digits>" match found by the shared ChDotNumber regex.
 * NextFirstChannelNumber instead scans an experiment's rows against a descriptor map to find where
 * the next member of a channel family should start. InstrumentLibrary stores that result in a new
 * row's FirstChannelNumber, the value later passed to ApplyChannelOffset.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using WELVALIX.Core.Instruments;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// Pure-logic helpers backing the "channel offset" feature on an experiment instrument row.
/// An instrument can be offset so its channels start at <c>FirstChannelNumber</c> (default 1); the
/// N6700 family (N6700 / N6784A / N6785A) shares one global channel-number space across physical
/// slots, so the second module of a family is auto-assigned the first free global number (4/5/6->1/2/3
/// becomes 7/8/9; an N6785A alone in an N6700 becomes Ch.10-13). Every function here handles one
/// label at a time; none allocate paths, touch WPF, or reach Application - keeping the unit tests
/// free of WPF type-init. <see cref="ApplyChannelOffset"/> is the single seam that qualifies a
/// catalogue-served dynamic pill label per instrument.
/// </summary>
public static class ChannelOffset
{
    /// <summary>
    /// First maximal run of letters at the start of an instrument name -
    /// <c>"N6785A"</c> -&gt; <c>"N"</c>, <c>"E36300A"</c> -&gt; <c>"E"</c>,
    /// <c>"PSW160"</c> -&gt; <c>"PSW"</c>. Empty when the name does not start with a letter (the
    /// type-qualifier then no-ops). Pure logic; no allocation beyond the substring.
    /// </summary>
    public static string DeriveFamilyTag(string instrumentName)
    {
        // Null or empty names return "" before the regex runs, and a name starting with a digit,
        // such as "7X", fails the anchored match and also yields "".
        if (string.IsNullOrEmpty(instrumentName)) return "";
        var m = LeadingLetters.Match(instrumentName);
        return m.Success ? m.Value : "";
    }

    /// <summary>
    /// Qualifies a dynamic catalogue-served pill label per instrument, on the label's FIRST "Ch.N" segment:
    /// <list type="number">
    ///   <item><description>
    ///     <b>Type-qualifier.</b> If <paramref name="tag"/> is not empty, <paramref name="tag"/> + " "
    ///     is prefixed to the "Ch.N" segment. <c>"Settings Ch.4"</c> -&gt; <c>"Settings N Ch.4"</c>.
    ///   </description></item>
    ///   <item><description>
    ///     <b>Channel-number offset.</b> N is read as the instrument-relative number; the result is
    ///     <c>firstChannelNumber + N - 1</c> rendered as "Ch.M". Offset 1 = identity (no change). The
    ///     phrase "Ch." is fixed product terminology (a small label, not a prose message, and not
    ///     potential UI text needing non-English translation).
    ///   </description></item>
    /// </list>
    /// Labels without a "Ch.N" segment pass through unchanged. Pure; no PillDirectory access.
    /// </summary>
    public static string ApplyChannelOffset(string label, int firstChannelNumber, string tag)
    {
        // A null or empty label is returned as given, so null stays null rather than becoming "".
        if (string.IsNullOrEmpty(label)) return label;
        // Only the first match is rewritten; in "Ch.2 to Ch.5" the "Ch.5" is copied through
        // untouched as part of the trailing text.
        var m = ChDotNumber.Match(label);
        if (!m.Success) return label;
        // Worked example: "Ch.4" with firstChannelNumber 7 gives 4 + 7 - 1 = 10; with
        // firstChannelNumber 1 the number is unchanged.
        int channel = int.Parse(m.Groups[1].Value) + firstChannelNumber - 1;
        string before = label.Substring(0, m.Index);
        string after = label.Substring(m.Index + m.Length);
        string qualifier = string.IsNullOrEmpty(tag) ? "" : tag + " ";
        // For "Settings Ch.4", first number 7 and tag "N", this returns "Settings N Ch.10"; an
        // empty tag drops both the qualifier and its space.
        return $"{before}{qualifier}Ch.{channel}{after}";
    }

    /// <summary>
    /// Anchored at the start and limited to ASCII letters, so the match stops at the first digit or
    /// other character.
    /// </summary>
    private static readonly Regex LeadingLetters = new(@"^[A-Za-z]+", RegexOptions.Compiled);
    /// <summary>
    /// The "Ch." literal is fixed product terminology (a small dynamic-label vocabulary, not a
    /// prose sentence; deliberately NOT externalised, not a non-English translation candidate).
    /// Matches the first "Ch." segment followed by digits in any label surface variant.
    /// </summary>
    private static readonly Regex ChDotNumber = new(@"Ch\.(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// Scans the experiment's instruments and returns
    /// <c>max(FirstChannelNumber + ChannelCount - 1) + 1</c> across rows whose descriptor family match
    /// <paramref name="family"/>, or <c>1</c> when no config row belongs to the family. The add-instrument
    /// flow uses this to auto-assign a starting channel number so the second family member continues the
    /// shared global channel-number space (the N6700-family channel rule).
    /// </summary>
    public static int NextFirstChannelNumber(
        Experiment experiment,
        string family,
        Dictionary<string, InstrumentDescriptor> descriptors)
    {
        // Starting at 0 makes the result 1 when no row belongs to the family, the same as the
        // default first channel.
        int max = 0;
        foreach (var row in experiment.Instruments)
        {
            // Rows whose type has no descriptor cannot be sized and are ignored.
            if (!descriptors.TryGetValue(row.InstrumentType, out var d)) continue;
            // Family names compare case-insensitively, so "abc" and "ABC" share one number space.
            if (!string.Equals(d.Family, family, StringComparison.OrdinalIgnoreCase)) continue;
            // A descriptor listing no channels still reserves one number, so the next instrument
            // never starts on this row's first channel.
            int count = Math.Max(1, d.Channels.Count);
            // Example: rows starting at 1 and 4 with three channels each end at 3 and 6, so the
            // method returns 7.
            int end = row.FirstChannelNumber + count - 1;
            if (end > max) max = end;
        }
        return max + 1;
    }

    /// <summary>
    /// Extracts the first "Ch.N" segment in a label and returns the digit - e.g. the Show-name segment
    /// <c>"ea103/Ch.3/CstmTools"</c> -&gt; <c>"3"</c> - or <c>""</c> when no "Ch.N" is present. The
    /// multimod per-module-resource-name override passes this digit as the label's physical-channel
    /// qualifier, giving true modules a genuine numeric suffix (SCPI <c>PSU1..PSUn</c>); a non-"Ch.N"
    /// instrument here yields <c>""</c>, making the qualifier a no-op for it.
    /// </summary>
    public static string ExtractPhysicalChannelDigit(string label)
    {
        // Returns the digits as text with any leading zeros kept, so "Ch.03" yields "03"; null or
        // empty labels yield "".
        if (string.IsNullOrEmpty(label)) return "";
        var m = ChDotNumber.Match(label);
        return m.Success ? m.Groups[1].Value : "";
    }
}
