/*
 * Holds the timing of a simulated mouse-click gesture: a pointer move split into equal steps, a
 * pause before the click and a pause between presses. The three presets are the values the parser
 * returns. The derived properties turn them into a per-step delay and a total gesture cost.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Pacing parameters for a synthesized mouse-click gesture, produced from
/// descriptor strings by <see cref="MousePacingParser"/>.
///
/// Named presets — <see cref="Fast"/>, <see cref="Normal"/>, <see cref="Slow"/> —
/// map descriptor strings to concrete timings:
/// <list type="table">
/// <listheader><term>Preset</term><description>Steps × delay = TotalMoveMs</description></listheader>
/// <item><term><see cref="Fast"/></term><description>4 × 15 ms = 60 ms</description></item>
/// <item><term><see cref="Normal"/></term><description>6 × 20 ms = 120 ms</description></item>
/// <item><term><see cref="Slow"/></term><description>10 × 30 ms = 300 ms</description></item>
/// </list>
/// </summary>
public sealed class MousePacing
{
    /// <summary>
    /// With these values TotalClickMs comes to 110 ms for Fast, 200 ms for Normal and 450 ms for
    /// Slow.
    /// </summary>
    public static readonly MousePacing Fast   = new(4, 60, 25, 25);
    public static readonly MousePacing Normal = new(6, 120, 40, 40);
    public static readonly MousePacing Slow   = new(10, 300, 100, 50);

    public MousePacing(int Steps, int TotalMoveMs, int PreClickMs, int InterClickMs)
    {
        // Only Steps is checked, since StepDelayMs divides by it; zero or negative durations are
        // accepted as given.
        if (Steps <= 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(Steps), "Steps must be > 0");
        }

        this.Steps = Steps;
        this.TotalMoveMs = TotalMoveMs;
        this.PreClickMs = PreClickMs;
        this.InterClickMs = InterClickMs;
    }

    public int Steps { get; }
    public int TotalMoveMs { get; }
    public int PreClickMs { get; }
    public int InterClickMs { get; }

    /// <summary>
    /// Per-step delay implied by the move budget and step count. Floors at 1 ms to
    /// avoid a zero-delay runloop when descriptor values are misconfigured.
    /// </summary>
    public int StepDelayMs => System.Math.Max(1, TotalMoveMs / Steps);

    /// <summary>
    /// Total wall-clock cost of one full click gesture: move + pre-click +
    /// inter-click press.
    /// </summary>
    public int TotalClickMs => TotalMoveMs + PreClickMs + InterClickMs;
}
