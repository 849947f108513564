/*
 * Keeps a fixed-length array of toolbar slots, each holding a pill id or "", that serialises under
 * the "slots" key. Default builds twelve empty slots, PlaceAt writes one slot, and Clear blanks
 * every slot holding a given id.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Layouts;

/// <summary>
/// Fixed 12-slot action strip.
/// Slots hold pill <c>UniqueId</c>s (e.g. "file.export") or "" if empty.
/// Fixed-position so the strip doesn't reflow when slots change.
/// </summary>
public sealed class ActionStripLayout
{
    /// <summary>
    /// A bare new instance has zero slots, so PlaceAt ignores every index until Default or JSON
    /// supplies the array; a deserialised layout takes its length from the JSON.
    /// </summary>
    [JsonPropertyName("slots")]
    public string[] Slots { get; set; } = System.Array.Empty<string>();

    /// <summary>Builds a default layout with all 12 slots empty.</summary>
    public static ActionStripLayout Default()
    {
        var d = new ActionStripLayout();
        d.Slots = new string[12];
        // new string[12] starts as nulls, and this loop turns them into "" so empty slots compare
        // consistently.
        for (var i = 0; i < d.Slots.Length; i++) d.Slots[i] = "";
        return d;
    }

    /// <summary>Place a pill in the given slot. Out-of-range indices are ignored.</summary>
    public void PlaceAt(int slot, string pillUniqueId)
    {
        // PlaceAt never removes the id from other slots, so one pill can occupy several slots;
        // Clear blanks all of them.
        if (slot < 0 || slot >= Slots.Length) return;
        Slots[slot] = pillUniqueId;
    }

    /// <summary>Clear any slot holding the given pill UniqueId. No-op if not placed.</summary>
    public void Clear(string pillUniqueId)
    {
        for (var i = 0; i < Slots.Length; i++)
            if (Slots[i] == pillUniqueId) Slots[i] = "";
    }
}
