/*
 * Holds the config, manager and connected flag for one connect, plus the serial ID the instrument
 * reports, and derives the bus source address from them. For example, type Fluke5502A with serial
 * ABC123 gives fluke5502a_ABC123, and with no serial and Address COM3 it gives fluke5502a_com3.
 */
namespace WELVALIX.Core.Comms;

/// <summary>
/// Runtime session for one instrument connection. Created per-connect.
/// </summary>
public sealed class InstrumentSession
{
    public ConnectionConfig Config { get; }
    public object Manager { get; }
    public bool IsConnected { get; set; }

    public InstrumentSession(ConnectionConfig config, object manager)
    {
        Config = config;
        Manager = manager;
    }

    /// <summary>
    /// Serial ID reported by the instrument. Empty until one is known.
    /// </summary>
    public string ActualSerialId { get; set; } = "";

    /// <summary>
    /// Source address for bus/playback messages — derived from the actual serial ID when
    /// present, falling back to a COM-port-derived stable address otherwise.
    /// </summary>
    public string SourceAddress =>
        !string.IsNullOrEmpty(ActualSerialId)
            ? $"{Config.InstrumentType.ToLower()}_{ActualSerialId}"
            : $"{Config.InstrumentType.ToLower()}_com{Config.Address.Replace("COM", "")}";
}
