/*
 * Describes one test point: its mux wiring, drive settings and board position, plus slots for a
 * golden capture, a tested capture, a status and a match distance.
 */
namespace WELVALIX.Instrument.Models;

/// <summary>
/// One test point on the DUT.
/// </summary>
public sealed class TestPoint
{
    public int Index { get; set; }
    public int MuxSignal { get; set; }
    public int MuxCommon { get; set; }
    /// <summary>
    /// New points default to V5, R1K and Hz100.
    /// </summary>
    public WelvalixTestVoltage Voltage { get; set; } = WelvalixTestVoltage.V5;
    public WelvalixResistance Resistance { get; set; } = WelvalixResistance.R1K;
    public WelvalixTestFrequency Frequency { get; set; } = WelvalixTestFrequency.Hz100;
    public string Name { get; set; } = "";
    public TestPointStatus Status { get; set; }
    public SignatureCapture? GoldenSignature { get; set; }
    public SignatureCapture? TestedSignature { get; set; }
    public double MatchDistance { get; set; }

    public double PcbX { get; set; }

    public double PcbY { get; set; }
}
