/*
 * Holds extra per-mode settings: setpoints with limits in HfeIcControls and GmVgsControls, a
 * frequency span in BodeControls, and trigger timing in TriggerControls. Each subclass's Clone
 * builds a new instance with every property copied, so a copy can be edited without touching the
 * original.
 */
namespace WELVALIX.Core.UI.GraphEngine;

public abstract class ExtraControlsBase
{
    /// <summary>
    /// Overrides must copy each property by hand; a property left out of the initializer gets its
    /// default value in the copy.
    /// </summary>
    public abstract ExtraControlsBase Clone();
}

public class HfeIcControls : ExtraControlsBase
{
    public double VceSetpoint { get; set; } = 10.0;
    public double SetpointMin { get; set; } = 0.5;
    public double SetpointMax { get; set; } = 50.0;
    public double SetpointStep { get; set; } = 0.5;

    public override ExtraControlsBase Clone() => new HfeIcControls
    {
        VceSetpoint = VceSetpoint, SetpointMin = SetpointMin,
        SetpointMax = SetpointMax, SetpointStep = SetpointStep
    };
}

public class GmVgsControls : ExtraControlsBase
{
    public double VdsSetpoint { get; set; } = 5.0;
    public double SetpointMin { get; set; } = 0.5;
    public double SetpointMax { get; set; } = 50.0;

    public override ExtraControlsBase Clone() => new GmVgsControls
    {
        VdsSetpoint = VdsSetpoint, SetpointMin = SetpointMin, SetpointMax = SetpointMax
    };
}

public class BodeControls : ExtraControlsBase
{
    public double StartFrequency { get; set; } = 20.0;
    /// <summary>
    /// With the defaults, the span from 20 to 20e3 covers three decades.
    /// </summary>
    public double StopFrequency { get; set; } = 20e3;
    public int PointsPerDecade { get; set; } = 10;

    public override ExtraControlsBase Clone() => new BodeControls
    {
        StartFrequency = StartFrequency, StopFrequency = StopFrequency,
        PointsPerDecade = PointsPerDecade
    };
}

public class TriggerControls : ExtraControlsBase
{
    public string TriggerSource { get; set; } = "U1";
    public double TriggerLevel { get; set; } = 0.0;
    /// <summary>
    /// The pre and post times of 5e-3 and 15e-3 add up to 20e-3.
    /// </summary>
    public double PreTriggerTime { get; set; } = 5.0e-3;
    public double PostTriggerTime { get; set; } = 15.0e-3;

    public override ExtraControlsBase Clone() => new TriggerControls
    {
        TriggerSource = TriggerSource, TriggerLevel = TriggerLevel,
        PreTriggerTime = PreTriggerTime, PostTriggerTime = PostTriggerTime
    };
}
