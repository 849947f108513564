/*
 * Narrow publishing surface that lets instrument code send a configuration request, a source with
 * its fields, without depending on the full IBus.
 */
namespace WELVALIX.Core.Comms;

/// <summary>
/// Instrument-app-side publishing surface. Instrument apps depend on this
/// interface; the full IBus extends it.
/// </summary>
public interface IInstrumentBusPublisher
{
    void PublishConfigRequest(string source, IReadOnlyDictionary<string, object> fields);
}
