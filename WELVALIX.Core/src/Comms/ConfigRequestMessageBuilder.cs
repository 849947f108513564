/*
 * Builds the "configRequest" message a front end publishes to ask an instrument or the system
 * buffer to change a setting. The caller's fields are copied, so the message owns its own map.
 */
namespace WELVALIX.Core.Comms;

public static class ConfigRequestMessageBuilder
{
    public static WelvalixMessage Build(string source, IReadOnlyDictionary<string, object> fields)
        => new()
        {
            T = WelvalixMessage.NowMicroseconds(),
            Type = "configRequest",
            Src = source,
            Fields = fields.ToDictionary(kvp => kvp.Key, kvp => kvp.Value),
        };
}
