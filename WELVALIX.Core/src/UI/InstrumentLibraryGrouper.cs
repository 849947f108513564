/*
 * Assigns each instrument descriptor a manufacturer bucket and builds the sorted sections for the
 * Add Instrument dialog. Resolve is the single source of the bucket name, used both for grouping
 * here and for matching in InstrumentLibraryFilter. Changing its rules therefore changes both
 * which sections appear and what a query finds. Group puts the in-house bucket first, then the
 * rest alphabetically, with items sorted within each bucket.
 */
namespace WELVALIX.Core.UI;

using System;
using System.Collections.Generic;
using System.Linq;
using WELVALIX.Core.Instruments;

/// <summary>
/// Groups <see cref="InstrumentDescriptor"/>s by manufacturer for the Add
/// Instrument dialog. Pure logic (no toolkit dependency) so it is unit-testable.
/// </summary>
public static class InstrumentLibraryGrouper
{
    /// <summary>
    /// Manufacturer bucket for the in-house instrument families.
    /// </summary>
    public const string CaldaRex = "CaldaRex";

    /// <summary>
    /// Families that belong to the in-house range. These are lifted out of the
    /// flat manufacturer list into a dedicated section.
    /// </summary>
    private static readonly HashSet<string> EpFamilies =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "SIGNATURE", "POWERANALYSER", "CURVETRACER", "PICOAMMETER",
        };

    /// <summary>
    /// Derives the manufacturer bucket for a descriptor.
    /// </summary>
    /// <remarks>
    /// Decision order: known in-house family -> <see cref="CaldaRex"/>; otherwise first
    /// whitespace token of DisplayName; "Other" when nothing is derivable.
    /// </remarks>
    public static string Resolve(InstrumentDescriptor? d)
    {
        if (d is null)
            return "Other";

        // Family matching is case-insensitive through the set's comparer and takes priority over
        // the display name, so a listed family always lands in CaldaRex whatever its name says.
        if (!string.IsNullOrEmpty(d.Family) && EpFamilies.Contains(d.Family))
            return CaldaRex;

        var name = d.DisplayName;
        if (string.IsNullOrWhiteSpace(name))
            return "Other";

        var firstSpace = name.IndexOf(' ');
        // Only the space character splits, so "ABC 123" gives "ABC" and "Scope" stays whole. A
        // name starting with a space gives firstSpace 0 and is used whole, untrimmed.
        return firstSpace <= 0 ? name : name.Substring(0, firstSpace);
    }

    /// <summary>
    /// Groups descriptors into manufacturer buckets; <see cref="CaldaRex"/> first,
    /// then alphabetical. Instruments within a bucket are sorted by name.
    /// </summary>
    public static IReadOnlyList<ManufacturerGroup> Group(IEnumerable<InstrumentDescriptor>? descriptors)
    {
        // Null input yields an empty list rather than throwing.
        if (descriptors is null)
            return System.Array.Empty<ManufacturerGroup>();

        // Buckets are keyed case-insensitively, so "abc" and "ABC" merge under whichever spelling
        // GroupBy met first. Items sort by Instrument, not DisplayName, and the 0/1 key puts
        // CaldaRex ahead of the alphabetical rest.
        return descriptors
            .GroupBy(Resolve, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => new ManufacturerGroup(
                g.Key,
                g.OrderBy(d => d.Instrument, System.StringComparer.OrdinalIgnoreCase).ToList()))
            .OrderBy(g => string.Equals(g.Manufacturer, CaldaRex, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(g => g.Manufacturer,
                     System.StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>One manufacturer section: its header name and instrument cards.</summary>
    public readonly record struct ManufacturerGroup(
        string Manufacturer,
        IReadOnlyList<InstrumentDescriptor> Items);
}
