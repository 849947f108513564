/*
 * Maps a trace's data-source key to a channel label. It takes the text before the first underscore
 * as the instrument id and finds that id's input port on the descriptor. It then returns the
 * user's friendly name for the port, or else the port's label with the channel offset applied.
 */
using System.Linq;
using WELVALIX.Core.Comms;
using WELVALIX.Core.Experiments;
using WELVALIX.Core.Instruments;

namespace WELVALIX.Core.UI;

/// <summary>
/// Pure resolver from a dataSourceKey (e.g. "F1_d", "F1_vg") to its user-facing channel label,
/// so traces can be labelled by the instrument's channel rather than the raw measurement
/// parameter name.
///
/// The dataSourceKey convention is "{instrumentId}_{suffix}" and the meter port id is
/// "{instrumentId}_input", so the port lookup collapses to a string concatenation.
///
/// Once the port is found on the descriptor:
///   1. connectionConfig.PortFriendlyNames[portId] — user-assigned name (overrides default).
///   2. FrontPanelPortDef.Label with ApplyChannelOffset(firstChannelNumber) applied.
/// Null is returned when the inputs are missing, the key is malformed or the port is unknown.
/// </summary>
public static class ChannelLabelResolver
{
    public static string? Resolve(string? dataSourceKey, InstrumentDescriptor? descriptor, ConnectionConfig? connectionConfig)
    {
        if (descriptor == null || connectionConfig == null) return null;
        if (string.IsNullOrEmpty(dataSourceKey)) return null;
        // Only the first underscore counts, so "F1_vg_x" still gives instrument "F1" and port
        // "F1_input".
        int underscore = dataSourceKey.IndexOf('_');
        if (underscore <= 0) return null; // no suffix, or empty instrumentId
        var card = dataSourceKey.Substring(0, underscore);
        var portId = card + "_input";

        var portDef = descriptor.FrontPanelPorts.FirstOrDefault(p => p.Id == portId);
        if (portDef == null) return null;

        // An empty friendly name is treated as unset and falls through to the default label.
        if (connectionConfig.PortFriendlyNames.TryGetValue(portId, out var fn) && !string.IsNullOrEmpty(fn))
            return fn;

        return ChannelOffset.ApplyChannelOffset(portDef.Label, connectionConfig.FirstChannelNumber, "");
    }
}
