/*
 * Contract for a driver owning one instrument's wire protocol: it connects on a numbered COM port
 * and disconnects through Tasks reporting success, raises SampleReceived with a logical channel
 * key and value, exposes its live configuration and per-parameter access, and hears when each run
 * starts and stops.
 */
namespace WELVALIX.Core.Instruments;

/// <summary>
/// Protocol-driver seam. A driver owns one instrument's wire protocol and
/// data acquisition. Connect/disconnect are Task-returning so the internals
/// can move to async I/O without a signature break.
/// </summary>
public interface IProtocolDriver
{
    string InstrumentId { get; }

    Task<bool> ConnectAsync(int comPort);
    Task<bool> DisconnectAsync();
    bool IsConnected { get; }

    event Action<string /*key*/, double> SampleReceived;     // key = logical channel name ("DAC", "ADC", ...)
    event Action ConfigChanged;

    Dictionary<string, object> GetConfig();          // runtime-authoritative state
    void SetParameter(string parameter, object value);
    object? GetParameter(string parameter);

    void OnSmorgAction(string tag);
    void OnRunStarted();     // per run, before capture begins
    void OnRunStopped();     // per run, after the run stops
}
