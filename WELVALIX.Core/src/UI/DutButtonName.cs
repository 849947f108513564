/*
 * Recognises button names that carry a per-DUT tag after an "_dut_" marker and pulls that tag out.
 * ExtractDutTag reuses IsDutButton, so the two always agree on which names count as tagged.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Button-name convention for per-DUT button sequences.
///
/// A button's name may carry an embedded, per-DUT tag:
///   {base}_dut_{tag}      e.g. "start_soak_measurement_dut_2", "stop_data_collection_dut_1"
///
/// and MAY instead take the DEFAULT (unqualified) name:
///   {base}                e.g. "start_soak_measurement", "stop_data_collection"
///
/// The "_dut_" infix is the machine-checkable discriminator between the two forms.
/// </summary>
public static class DutButtonName
{
    /// <summary>The embedded DUT marker between a base button name and its per-DUT tag.</summary>
    private const string DutInfix = "_dut_";

    /// <summary>True if <paramref name="name"/> carries a per-DUT tag ("_dut_{tag}").</summary>
    public static bool IsDutButton(string? name)
        => !string.IsNullOrEmpty(name) && name.Contains(DutInfix);

    /// <summary>
    /// Extract the tag portion of a per-DUT button name — everything after the FIRST
    /// "_dut_" occurrence — or <c>null</c> if <paramref name="name"/> is the plain,
    /// default-named form (no "_dut_" present) or null/empty.
    /// </summary>
    /// <remarks>
    /// The tag is not validated: whatever follows the first "_dut_" separator is
    /// returned unchanged.
    /// </remarks>
    public static string? ExtractDutTag(string? name)
    {
        if (!IsDutButton(name)) return null;
        // The null-forgiving operator holds because IsDutButton has already rejected null and
        // empty names. Example: "start_soak_measurement_dut_2" gives "2", and "a_dut_1_dut_3"
        // gives "1_dut_3". A name ending in "_dut_" gives an empty tag, not null.
        int idx = name!.IndexOf(DutInfix);
        return name[(idx + DutInfix.Length)..];
    }
}
