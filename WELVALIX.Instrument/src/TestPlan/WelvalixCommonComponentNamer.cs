/*
 * Scans existing component names for the highest number after the prefix and returns the prefix
 * with that number plus one, so a new name never reuses a number already in use.
 */
namespace WELVALIX.Instrument.TestPlan;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Derives the next default name for a new Common component ("COM-&lt;NN&gt;").
///
/// Digits are extracted from the existing component names ONLY when the name is
/// prefixed with "COM-" (a manual Name edit to anything else does NOT consume a
/// digit). The new name's counter is max(extracted)+1, zero-padded to 2 digits
/// — "04" after "COM-03".
///
/// The number of prefixed names is NOT the source of truth: the next number is
/// one past the HIGHEST existing digit, so renaming (or deleting) an intermediate
/// "COM-##" never causes the next create to collide with a name another component
/// already carries.
///
/// Free of WPF so the dotnet-test net8.0 cell can exercise it.
/// </summary>
public static class WelvalixCommonComponentNamer
{
    private const string Prefix = "COM-";

    /// <summary>
    /// <paramref name="existingNames"/> are the current components' Name values.
    /// Returns e.g. "COM-03" for max prefixed digit 2; "COM-00" when none prefixed.
    /// </summary>
    public static string Next(IEnumerable<string> existingNames)
    {
        var max = -1;
        if (existingNames != null)
        {
            foreach (var name in existingNames)
            {
                if (string.IsNullOrEmpty(name)) continue;
                // The prefix test ignores case, so "com-07" also counts as 7. A name holding the
                // prefix anywhere other than at its start is skipped.
                if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
                var digitPart = name.Substring(Prefix.Length);
                // Only the whole remainder after the prefix is parsed, so "COM-07b" or a bare
                // "COM-" fail and are skipped. A value that parses but is not above max, such as
                // "COM-00" once max is 3, leaves max unchanged.
                if (int.TryParse(digitPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                    && n > max)
                {
                    max = n;
                }
            }
        }
        // One past the highest prefixed digit — independent of how many
        // component names share the prefix, so a rename/delete of an
        // intermediate "COM-##" can never collide with the next create.
        return Prefix + (max + 1).ToString("D2", CultureInfo.InvariantCulture);
    }
}
