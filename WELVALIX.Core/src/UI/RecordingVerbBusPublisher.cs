/*
 * Sends recording run, pause and stop requests as config requests on the instrument bus, tagged
 * with the caller's source name. Each payload holds only an "action" key whose value is the verb.
 */
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.UI;

public static class RecordingVerbBusPublisher
{
    public static void PublishRun(IInstrumentBusPublisher bus, string busSource)
    {
        bus.PublishConfigRequest(busSource, new Dictionary<string, object?>
        {
            ["action"] = "recording.run",
        });
    }

    public static void PublishPause(IInstrumentBusPublisher bus, string busSource)
    {
        bus.PublishConfigRequest(busSource, new Dictionary<string, object?>
        {
            ["action"] = "recording.pause",
        });
    }

    public static void PublishStop(IInstrumentBusPublisher bus, string busSource)
    {
        bus.PublishConfigRequest(busSource, new Dictionary<string, object?>
        {
            ["action"] = "recording.stop",
        });
    }
}
