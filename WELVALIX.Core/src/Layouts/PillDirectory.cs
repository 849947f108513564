/*
 * Keeps the flat list of pill records for a run. AddInstrumentPills turns a list of kinds into
 * records with fresh ids. Lookup and removal filter the same list by unique id or instrument id.
 * Nothing here touches placements or strip slots, so removing an instrument's pills leaves any
 * layout cells that name them unchanged.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// The run's pill inventory: every pill, the one authoritative list that the
/// grid and tray are made up of. Serialised under <c>"pillDirectory"</c> in
/// the block tree. Tray/cell membership belongs to the
/// <see cref="PillPlacement"/> layer, not to this list.
/// </summary>
public sealed class PillDirectory
{
    /// <summary>
    /// Kept in insertion order. Duplicates are not rejected, and every query is a linear scan.
    /// </summary>
    [JsonPropertyName("pills")] public List<PillRecord> Pills { get; set; } = new();

    /// <summary>Add a finished <see cref="PillRecord"/> — the direct
    /// model-construction path (tests, ad-hoc demos).</summary>
    public void Add(PillRecord record) => Pills.Add(record);

    /// <summary>Look up a pill by its unique id, or <c>null</c> if absent.</summary>
    public bool TryGet(string uniqueId, out PillRecord? record)
    {
        // Returns the first record with that id; on a miss, record is null and the result is
        // false.
        record = Pills.FirstOrDefault(p => p.UniqueId == uniqueId);
        return record != null;
    }

    /// <summary>All pills belonging to one instrument.</summary>
    public IEnumerable<PillRecord> PillsForInstrument(string instrumentId)
        => Pills.Where(p => p.InstrumentId == instrumentId);

    /// <summary>
    /// Remove every pill this directory holds for <paramref name="instrumentId"/>,
    /// returning the count removed.
    /// </summary>
    public int RemoveInstrumentPills(string instrumentId)
        => Pills.RemoveAll(p => p.InstrumentId == instrumentId);

    /// <summary>
    /// The per-instrument pill factory: for each kind in
    /// <paramref name="kinds"/>, mints a fresh <see cref="PillRecord"/> with a
    /// new <see cref="PillUniqueIdGenerator"/> handle and adds it to this
    /// directory, returning the newly-created records so the caller need not
    /// re-walk <see cref="Pills"/> to find them again.
    /// <para>
    /// If <paramref name="kinds"/> contains duplicate <see
    /// cref="PillKind.ChannelTag"/>/<see cref="PillKind.ModuleId"/> pairs,
    /// several records land in the returned list sharing that identifying
    /// pair — every one is still returned and added, so the caller can decide
    /// for itself how to handle the collision.
    /// </para>
    /// </summary>
    public IReadOnlyList<PillRecord> AddInstrumentPills(string instrumentId, IReadOnlyList<PillKind> kinds)
    {
        // An empty kinds list adds nothing and returns an empty list.
        var added = new List<PillRecord>(kinds.Count);
        foreach (var kind in kinds)
        {
            // Container is copied from the kind because this constructor leaves it at "cell". The
            // label is stored on the record, so later label edits on the record don't change the
            // kind.
            var rec = new PillRecord(PillUniqueIdGenerator.Generate(), instrumentId,
                kind.ChannelTag, kind.ModuleId, kind.DefaultLabel)
            {
                Container = kind.Container,
            };
            // The same record object goes into Pills and into the returned list, so edits through
            // either are seen by both.
            Pills.Add(rec);
            added.Add(rec);
        }
        return added;
    }
}
