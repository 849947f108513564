/*
 * One instrument connection row of an experiment: which instrument type it is, how it is reached
 * (transport and address), the palette slot and channel numbering it was given, and per-row user
 * choices such as a friendly name, port names, the expected device serial and the cal file. It is
 * persisted inside the experiment JSON, so every property carries an explicit JSON name.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Comms;

public sealed class ConnectionConfig
{
    /// <summary>Stable row id, e.g. "welvalix100.178424"; pills and palette slots are keyed by it.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>Descriptor key of the instrument, matched exactly by the manager dispatcher.</summary>
    [JsonPropertyName("instrumentType")]
    public string InstrumentType { get; set; } = "";

    /// <summary>How the instrument is reached ("serial", "ftdi", ...); empty until assigned.</summary>
    [JsonPropertyName("transport")]
    public string Transport { get; set; } = "";

    [JsonPropertyName("address")]
    public string Address { get; set; } = "";

    /// <summary>Colour slot 0..7; a row saved without one is given a free slot on load.</summary>
    [JsonPropertyName("paletteSlot")]
    public int PaletteSlot { get; set; } = Layouts.PaletteSlotAllocator.Unassigned;

    /// <summary>Number of this row's first channel in its family's shared channel numbering.</summary>
    [JsonPropertyName("firstChannelNumber")]
    public int FirstChannelNumber { get; set; } = 1;

    [JsonPropertyName("friendlyName")]
    public string? FriendlyName { get; set; }

    /// <summary>Serial of the device this row was bound to, so reconnects pick the same unit.</summary>
    [JsonPropertyName("expectedSerialId")]
    public string? ExpectedSerialId { get; set; }

    /// <summary>User names for front-panel ports, keyed by port id.</summary>
    [JsonPropertyName("portFriendlyNames")]
    public Dictionary<string, string> PortFriendlyNames { get; set; } = new();

    [JsonPropertyName("calFilePath")]
    public string? CalFilePath { get; set; }
}
