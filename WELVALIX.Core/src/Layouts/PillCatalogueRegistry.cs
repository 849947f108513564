/*
 * Resolves an instrument type name to its list of pill kinds, and finds one kind within such a
 * list by module id and channel tag. Type matching ignores case, so "welvalix100" resolves like
 * "WELVALIX100", and any other name yields an empty array.
 */
using WELVALIX.Core.Layouts.Welvalix;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// Maps an instrument type name to its declared pill catalogue. This registry is
/// the single place the framework routes type → catalogue. Returns an empty
/// catalogue for unknown types so callers are total without a null branch.
/// </summary>
public static class PillCatalogueRegistry
{
    /// <summary>The pill catalogue declared by the named instrument type, or an
    /// empty catalogue if the name is unrecognised.</summary>
    public static IReadOnlyList<PillKind> KindsForInstrument(string instrumentType) =>
        string.Equals(instrumentType, "WELVALIX100", StringComparison.OrdinalIgnoreCase)
            ? WelvalixPillCatalogue.KindsFor()
            : Array.Empty<PillKind>();

    /// <summary>
    /// The <see cref="PillKind"/> in <paramref name="kinds"/> addressed by
    /// <paramref name="moduleId"/> + <paramref name="channelTag"/>, or null if no
    /// kind in the list matches. A module may own several channel-tagged kinds,
    /// so the pair names the kind exactly.
    /// </summary>
    public static PillKind? FindKind(IReadOnlyList<PillKind> kinds, string moduleId, string channelTag)
    {
        // A linear scan that returns the first match. Both comparisons are ordinal and
        // case-sensitive, and a kind with a null ChannelTag matches only a null tag argument.
        foreach (var k in kinds)
            if (k.ModuleId == moduleId && k.ChannelTag == channelTag) return k;
        return null;
    }
}
