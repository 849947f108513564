/*
 * Adds and removes instrument rows while keeping the pill directory in step. Each add appends a
 * ConnectionConfig with blank transport and address and the next free palette slot, then registers
 * the catalogue pills for that type under the new Id. Removal drops the row and every pill owned
 * by its Id. The descriptor overload also picks a starting channel number from the type's family.
 */
using System.Collections.Generic;
using System.Linq;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Instruments;
using WELVALIX.Core.Layouts;

namespace WELVALIX.Core.Experiments;

/// <summary>Experiment-instrument bookkeeping. Owns auto-placement of identity + Duckling
/// pills on Add and pill-directory cascade on Remove. Decoupled from WPF; pure logic against
/// <see cref="Experiment"/> + <see cref="PillDirectory"/>.</summary>
public static class InstrumentLibrary
{
    public static void AddInstrument(Experiment experiment, string instrumentType)
    {
        // Generated ID keyed by instrument type, e.g. "g3smu.178424". Copy-paste safe, unique across instruments.
        var id = WELVALIX.Core.Comms.UniqueIdGenerator.Generate(instrumentType.ToLowerInvariant());
        AddInstrument(experiment, instrumentType, id);
    }

    public static void AddInstrument(Experiment experiment, string instrumentType, string id)
    {
        // The palette slot is chosen from the rows present before this add, because the new row is
        // appended only after the initializer runs.
        experiment.Instruments.Add(new ConnectionConfig
        {
            Id = id,
            InstrumentType = instrumentType,
            Transport = "",
            Address = "",
            PaletteSlot = PaletteSlotAllocator.NextSlot(experiment.Instruments.Select(i => i.PaletteSlot))
        });
        var kinds = PillCatalogueRegistry.KindsForInstrument(instrumentType);
        experiment.PillDirectory.AddInstrumentPills(id, kinds);
    }

    /// <summary>Descriptor-aware overload: also seeds <see cref="ConnectionConfig.FirstChannelNumber"/>
    /// for the instrument's channel family (the N6700-family shared-number-space rule).</summary>
    public static void AddInstrument(Experiment experiment, string instrumentType, System.Collections.Generic.Dictionary<string, InstrumentDescriptor> descriptors)
    {
        var id = UniqueIdGenerator.Generate(instrumentType.ToLowerInvariant());
        int firstChannelNumber = 1;
        // A type missing from the descriptors keeps channel number 1. Otherwise the start follows
        // the family's highest used channel, counted before this row is appended: with one
        // three-channel member starting at 1, the new row starts at 4.
        if (descriptors.TryGetValue(instrumentType, out var d))
            firstChannelNumber = ChannelOffset.NextFirstChannelNumber(experiment, d.Family, descriptors);
        // This overload repeats the row and pill steps instead of delegating, so a change to one
        // add path needs the same change here.
        experiment.Instruments.Add(new ConnectionConfig
        {
            Id = id,
            InstrumentType = instrumentType,
            Transport = "",
            Address = "",
            FirstChannelNumber = firstChannelNumber,
            PaletteSlot = PaletteSlotAllocator.NextSlot(experiment.Instruments.Select(i => i.PaletteSlot))
        });
        var kinds = PillCatalogueRegistry.KindsForInstrument(instrumentType);
        experiment.PillDirectory.AddInstrumentPills(id, kinds);
    }

    public static void RemoveInstrument(Experiment experiment, int index)
    {
        // An out-of-range index returns silently instead of throwing.
        if (index < 0 || index >= experiment.Instruments.Count) return;
        var removed = experiment.Instruments[index];
        experiment.Instruments.RemoveAt(index);
        // Cascade - remove every pill owned by this instrument and the matching placements.
        foreach (var pill in experiment.PillDirectory.PillsForInstrument(removed.Id))
        {
            experiment.Workspace?.ActionStrip?.Clear(pill.UniqueId);
            experiment.Workspace?.InfoStrip?.Clear(pill.UniqueId);
        }
        experiment.PillDirectory.RemoveInstrumentPills(removed.Id);
    }
}
