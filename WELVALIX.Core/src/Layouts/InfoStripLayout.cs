/*
 * Holds the information strip as a flat array of slots, each holding a pill unique id or "" when
 * empty. Default gives eight empty slots. PlaceAt writes one slot and Clear blanks every slot
 * holding a given id; both ignore out-of-range or absent input.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// The "Information Strip" — a 1D N-cell row where control pills live.
/// <see cref="Slots"/> holds one entry per cell: an empty string when
/// unclaimed, otherwise the <see cref="PillUniqueIdGenerator"/> handle
/// (<c>"p_xxxxxxxx"</c>) of the pill placed there.
/// <para>
/// The identity must be the unique id — not the channel tag: several
/// instruments can share a tag, so a tag-keyed slot would be ambiguous across
/// instruments. A unique id names exactly one chip on exactly one card.
/// </para>
///
/// This is a pure value type serialised under <c>"infoStrip"</c> in the block
/// tree; like <see cref="DisplayLayout"/> it ignores out-of-range requests
/// rather than throwing, and is unit-testable without instrument hardware.
/// </summary>
public sealed class InfoStripLayout
{
    /// <summary>
    /// Defaults to an empty array, so an instance not built by Default accepts no placements until
    /// Slots is assigned.
    /// </summary>
    [JsonPropertyName("slots")] public string[] Slots { get; set; } = System.Array.Empty<string>();

    /// <summary>The shipped strip: eight slots, every one unclaimed.</summary>
    public static InfoStripLayout Default()
    {
        // A new string array holds nulls, so each slot is set to "" explicitly to keep the
        // empty-slot convention of "" rather than null.
        var layout = new InfoStripLayout { Slots = new string[8] };
        for (int i = 0; i < layout.Slots.Length; i++)
            layout.Slots[i] = "";
        return layout;
    }

    /// <summary>Place the chip for <paramref name="pillUniqueId"/> at
    /// <paramref name="slot"/>, which should be between 0 and the strip's max
    /// slot count (<see cref="Default"/> gives 8). Out-of-range slots are
    /// ignored.</summary>
    public void PlaceAt(int slot, string pillUniqueId)
    {
        if (slot < 0 || slot >= Slots.Length) return;
        // Overwrites any resident and does not remove this id from other slots. The same pill can
        // therefore sit in two slots until Clear runs.
        Slots[slot] = pillUniqueId;
    }

    /// <summary>
    /// Clear every slot referencing <paramref name="pillUniqueId"/> — the
    /// inverse of <see cref="PlaceAt"/>, used when a pill is dragged back out
    /// to the tray.
    /// </summary>
    public void Clear(string pillUniqueId)
    {
        // Compares every slot, so all copies of the id are blanked. An id that appears nowhere
        // leaves the strip unchanged.
        for (int i = 0; i < Slots.Length; i++)
            if (Slots[i] == pillUniqueId) Slots[i] = "";
    }
}
