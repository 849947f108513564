/*
 * Holds one captured trace: voltage and current arrays paired by index, plus the test settings and
 * capture details.
 */
using System;

namespace WELVALIX.Instrument.Models;

/// <summary>
/// A closed <em>Lissajous</em> trace of voltages and currents.
/// </summary>
public sealed class SignatureCapture
{
    /// <summary>
    /// Both arrays start empty; the matching and area helpers expect them to have equal lengths.
    /// </summary>
    public double[] Voltages { get; set; } = Array.Empty<double>();
    public double[] Currents { get; set; } = Array.Empty<double>();
    // When captured. Stored as UTC.
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Activity { get; set; } = "";
    public WelvalixTestVoltage TestVoltage { get; set; }
    public WelvalixResistance Resistance { get; set; }
    public WelvalixTestFrequency Frequency { get; set; }
    public int MuxChannel { get; set; }
    public int StableCount { get; set; }
}
