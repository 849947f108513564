/*
 * Filters instrument descriptors by a case-insensitive substring query over Instrument,
 * DisplayName, Family and the derived manufacturer bucket.
 */
namespace WELVALIX.Core.UI;

using System;
using WELVALIX.Core.Instruments;

/// <summary>
/// Decides whether an <see cref="InstrumentDescriptor"/> matches a quick-filter
/// query. Pure logic with no toolkit dependency so it is unit-testable and shared
/// by the GTK Add Instrument dialog. Blank query matches everything.
/// </summary>
public static class InstrumentLibraryFilter
{
    public static bool Matches(InstrumentDescriptor? d, string? query)
    {
        if (d is null)
            return false;
        // The query is trimmed, so a whitespace-only query matches every non-null descriptor,
        // while a null descriptor never matches.
        var q = query?.Trim();
        if (string.IsNullOrEmpty(q))
            return true;

        // Including Resolve lets a manufacturer query find instruments whose own fields do not
        // contain that text.
        return Contains(d.Instrument, q) ||
               Contains(d.DisplayName, q) ||
               Contains(d.Family, q) ||
               Contains(InstrumentLibraryGrouper.Resolve(d), q);
    }

    private static bool Contains(string? haystack, string needle) =>
        !string.IsNullOrEmpty(haystack) &&
        haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
