/*
 * Describes one step of a run: its Active and Idle base-gate outputs plus optional per-step
 * overrides. Each GetEffective method returns the override when it is set and the run-wide value
 * passed in when it is null. A key that is absent or null in JSON therefore means the global
 * setting applies, and FromCsvRow sets no overrides at all.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Models;

/// <summary>
/// Per-step output definition. Optional per-step values override the global ones.
/// </summary>
public class StepDefinition
{
    [JsonPropertyName("step")]
    public int Step { get; set; }

    [JsonPropertyName("active")]
    public double Active { get; set; }

    [JsonPropertyName("idle")]
    public double Idle { get; set; }

    [JsonPropertyName("pulseLength")]
    public double? PulseLength { get; set; }

    [JsonPropertyName("maxVoltage")]
    public double? MaxVoltage { get; set; }

    [JsonPropertyName("maxCurrent")]
    public double? MaxCurrent { get; set; }

    [JsonPropertyName("sampleRate")]
    public int? SampleRate { get; set; }

    [JsonPropertyName("collectorResistor")]
    public double? CollectorResistor { get; set; }

    /// <summary>
    /// For example, PulseLength null with global 0.5 gives 0.5, while PulseLength 0.2 gives 0.2.
    /// </summary>
    public double GetEffectivePulseLength(double globalPulseLength) =>
        PulseLength ?? globalPulseLength;

    public double GetEffectiveMaxVoltage(double globalMaxVoltage) =>
        MaxVoltage ?? globalMaxVoltage;

    public double GetEffectiveMaxCurrent(double globalMaxCurrent) =>
        MaxCurrent ?? globalMaxCurrent;

    public int GetEffectiveSampleRate(int globalSampleRate) =>
        SampleRate ?? globalSampleRate;

    public double GetEffectiveCollectorResistor(double globalResistor) =>
        CollectorResistor ?? globalResistor;
}
