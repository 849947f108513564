/*
 * The instrument descriptor: one JSON file per instrument type in the instruments/ folder, read by
 * DescriptorLoader. It names the instrument and its family, lists its measurement channels and
 * front-panel ports, says which recording verbs it supports and carries the help anchor of its
 * advanced (smorgasbord) panel. Every property has an explicit JSON name.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Instruments;

public sealed class InstrumentDescriptor
{
    /// <summary>Instrument type key, e.g. "WELVALIX100"; experiments name it as InstrumentType.</summary>
    [JsonPropertyName("instrument")] public string Instrument { get; set; } = "";

    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";

    /// <summary>Family that shares one channel-number space.</summary>
    [JsonPropertyName("family")] public string Family { get; set; } = "";

    [JsonPropertyName("channels")] public List<ChannelDef> Channels { get; set; } = new();

    [JsonPropertyName("frontPanelPorts")] public List<FrontPanelPortDef> FrontPanelPorts { get; set; } = new();

    [JsonPropertyName("recordingCapability")] public RecordingCapabilityDef RecordingCapability { get; set; } = new();

    [JsonPropertyName("smorgasbord")] public SmorgasbordDef Smorgasbord { get; set; } = new();
}

/// <summary>One measurement channel: its bus field name, label and base unit ("V", "A").</summary>
public sealed class ChannelDef
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("unit")] public string Unit { get; set; } = "";
}

/// <summary>A front-panel connector; its id is "{instrumentId}_{suffix}", its label the default channel name.</summary>
public sealed class FrontPanelPortDef
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
}

/// <summary>Which recording verbs the instrument's buffer supports.</summary>
public sealed class RecordingCapabilityDef
{
    [JsonPropertyName("supportsRun")] public bool SupportsRun { get; set; }
    [JsonPropertyName("supportsPause")] public bool SupportsPause { get; set; }
    [JsonPropertyName("supportsStop")] public bool SupportsStop { get; set; }
}

/// <summary>The advanced (smorgasbord) panel; only its help anchor is described.</summary>
public sealed class SmorgasbordDef
{
    [JsonPropertyName("helpAnchor")] public string? HelpAnchor { get; set; }
}
