/*
 * Finds the COM port number for an instrument type by scanning the experiment's rows in order. The
 * first row of that type whose address parses as a COM address wins; rows of the type with other
 * addresses are passed over, so a later COM row can still match.
 */
using System;

namespace WELVALIX.Core.Experiments;

/// <summary>
/// Resolves an instrument's COM port from the experiment's connection-config rows. Duckling regen
/// must write the instrument's PORT into the ChanConfigs <c>:PORT</c>/<c>:Pin</c> props, because the
/// renderer connects on the device's strap-port (G3SMU COM04), while EA103/EA1000 straps default to
/// their SCPI port (COM03) - omitting it auto-opens only the wrong port.
/// </summary>
public static class ExperimentPortResolver
{
    /// <summary>The COM port the experiment assigns to <paramref name="instrumentType"/>, or
    /// <c>null</c> when the experiment or that type is absent, or its address is not COM.</summary>
    public static int? ResolveComPort(Experiment experiment, string instrumentType)
    {
        // A null experiment or an empty type yields null instead of throwing.
        if (experiment == null || string.IsNullOrEmpty(instrumentType)) return null;
        foreach (var config in experiment.Instruments)
        {
            if (!string.Equals(config.InstrumentType, instrumentType, StringComparison.OrdinalIgnoreCase)) continue;
            if (TryParseComAddress(config.Address, out var port)) return port;
        }
        return null;
    }

    // COMn (1-999): the shared transport COM-address guard (mirrors the shell's
    // PanelRegenEngine.TryParseComAddress). Only the "COM" prefix, never a digit loop - lsusb emits
    // "bus 001 device 004".
    private static bool TryParseComAddress(string address, out int port)
    {
        port = 0;
        if (string.IsNullOrEmpty(address)) return false;
        // Needs at least one character after the three-letter prefix, so "COM" alone is rejected.
        if (address.Length < 4) return false;
        if (!address.StartsWith("COM", StringComparison.OrdinalIgnoreCase)) return false;
        // The text after "COM" must parse as an integer above zero: "com12" gives 12, while "COM0"
        // and "COMx" fail.
        return int.TryParse(address.AsSpan(3), out port) && port > 0;
    }
}
