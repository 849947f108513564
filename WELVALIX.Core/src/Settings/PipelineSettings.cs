/*
 * Holds the streaming output options. The HTTP, MQTT and CSV switches are stored as ints,
 * alongside the target URL, token, CSV directory and interval values.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Settings;

public sealed class PipelineSettings
{
    [JsonPropertyName("httpEnabled")]
    public int HttpEnabled { get; set; }
    [JsonPropertyName("httpURL")]
    public string HttpUrl { get; set; } = "";
    [JsonPropertyName("httpAuthToken")]
    public string HttpAuthToken { get; set; } = "";
    [JsonPropertyName("mqttEnabled")]
    public int MqttEnabled { get; set; }
    [JsonPropertyName("csvEnabled")]
    public int CsvEnabled { get; set; }
    /// <summary>
    /// The C# literal holds a single backslash, so the stored default is a relative folder name
    /// ending in one backslash.
    /// </summary>
    [JsonPropertyName("csvDirectory")]
    public string CsvDirectory { get; set; } = "stream\\";
    [JsonPropertyName("intervalMode")]
    public int IntervalMode { get; set; }
    [JsonPropertyName("intervalValue")]
    public int IntervalValue { get; set; } = 100;
}
