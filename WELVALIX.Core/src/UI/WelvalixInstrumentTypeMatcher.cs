/*
 * Decides whether an instrument type name is one of a fixed set of family variants by comparing
 * the whole name, ignoring case, against each listed entry in turn. Anything not on the list is
 * rejected, including longer names that merely start with a listed one.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Detects WELVALIX-family instrument types. The WELVALIX family
/// is identified by an exact match against a finite variant list — never by
/// prefix.
///
/// History: an earlier release caused the regression by matching the prefix "WELVALIX1" /
/// "WELVALIX2", which silently captured Agilent 286xx and similar third-party
/// instruments. The fix replaced that with the <see cref="WelvalixVariants"/>
/// list below.
///
/// Variant inventory (confirmed against the live <c>%LOCALAPPDATA%\SyntheticInstruments</c>
/// directory on 2026-05-13): WELVALIX100, WELVALIX101A, WELVALIX200, WELVALIX240, WELVALIX280.
/// New WELVALIX variants that should display as precision cards must be added to
/// this list in source — the install-layout seed copy alone is NOT sufficient.
///
/// History: this lived in <c>RelayInstrumentItem.IsWelvalixTypeName</c>
/// as a public static. The RelayInstrumentItem class was retired and its
/// EndStation row VM extracted as <c>EndstationRow</c>, so the helper
/// was promoted to its own static class — callers (MainWindow.axaml.cs,
/// RelayCell.cs, EndstationRow.cs) no longer pick up the card-stylesheet
/// dependency they used to via the relay-instrument card VM.
/// </summary>
public static class WelvalixInstrumentTypeMatcher
{
    /// <summary>
    /// Only these exact names match, so a new variant is recognised only once it is added here.
    /// </summary>
    private static readonly string[] WelvalixVariants = { "WELVALIX100", "WELVALIX101A", "WELVALIX200", "WELVALIX240", "WELVALIX280" };

    /// <summary>True for any WELVALIX-family instrument type name; case-insensitive exact match.</summary>
    public static bool IsWelvalix(string? instrumentType)
    {
        // Null or empty names are rejected before the loop and never reach the comparison.
        if (string.IsNullOrEmpty(instrumentType)) return false;
        // Ordinal ignore-case equality: "welvalix240" matches, while "WELVALIX2401" and
        // "WELVALIX1" do not because they are not the same whole string.
        foreach (var v in WelvalixVariants)
            if (string.Equals(v, instrumentType, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
