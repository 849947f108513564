/*
 * Chooses a test frequency by hill-climbing on scores the caller supplies. Current names the
 * frequency to measure and Record takes that frequency's score; the pair repeats until IsComplete.
 * Neighbours come from WelvalixParamStepper.NextFrequency, and a step that returns the same frequency
 * is treated as the end of the range. The plan never touches the instrument.
 */
using WELVALIX.Instrument.Manager;
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Protocol;

/// <summary>
/// Auto-Frequency decision logic.
///
/// Starting at the given frequency, the plan probes one step below and one step above it,
/// picks the more open neighbour, and if that neighbour beats the start by the substantial
/// gain keeps climbing in the same direction while each step beats the standing reading.
/// The last frequency that improved is the result.
///
/// Each settled candidate is scored by the loop area of the signature's I-V curve, computed
/// by the caller rather than here. The goal is the largest open area.
///
/// Pure state machine, no instrument dependency - unit-testable as a unit.
/// </summary>
public sealed class WelvalixAutoFrequencyPlan
{
    public const double DefaultSubstantialGain = 0.15;
    private static readonly WelvalixVariantTag FreqNav;

    private enum Phase
    {
        ProbeStart,
        ProbeLow,
        ProbeHigh,
        Climb,
        Done,
    }

    private readonly double _gain;
    private readonly WelvalixTestFrequency _start;
    private readonly WelvalixTestFrequency _low;
    private readonly WelvalixTestFrequency _high;

    private Phase _phase;
    private double _startOpenness;
    private double _lowOpenness;
    private double _highOpenness;
    /// <summary>
    /// This holds the best frequency confirmed so far and its score; each climb step must beat this
    /// score, not the starting one.
    /// </summary>
    private WelvalixTestFrequency _standing;
    private double _standingOpenness;
    private int _climbDir;

    private WelvalixTestFrequency _current;
    private WelvalixTestFrequency _result;

    /// <param name="start">Frequency on the plan when it was entered.</param>
    /// <param name="substantialGain">
    /// Relative gain a candidate must beat the standing reading by. Defaults to 15%.
    /// </param>
    public WelvalixAutoFrequencyPlan(WelvalixTestFrequency start = WelvalixTestFrequency.Hz100,
        double substantialGain = DefaultSubstantialGain)
    {
        _start = start;
        _current = start;
        _gain = substantialGain;
        // Both neighbours are computed once here. A start at an end of the range gets _low or
        // _high equal to _start, and Record uses that equality to skip the missing probe.
        _low = WelvalixParamStepper.NextFrequency(start, -1, FreqNav);
        _high = WelvalixParamStepper.NextFrequency(start, 1, FreqNav);
    }

    /// <summary>
    /// Frequency the caller should set the instrument to next. Valid until
    /// <see cref="IsComplete"/> is true.
    /// </summary>
    public WelvalixTestFrequency Current => _current;

    /// <summary>
    /// True once the plan has settled. After then <see cref="Result"/> is set.
    /// </summary>
    public bool IsComplete => _phase == Phase.Done;

    /// <summary>Chosen frequency. Valid only after <see cref="IsComplete"/> is true.</summary>
    public WelvalixTestFrequency Result => _result;

    /// <summary>
    /// Supplies the openness scored at <see cref="Current"/> and advances the state machine.
    /// </summary>
    public void Record(double openness)
    {
        switch (_phase)
        {
            case Phase.ProbeStart:
                _startOpenness = openness;
                _standing = _start;
                _standingOpenness = openness;
                // With neither neighbour available, the start becomes the result after a single
                // reading.
                if (_low != _start)
                {
                    _current = _low;
                    _phase = Phase.ProbeLow;
                }
                else if (_high != _start)
                {
                    _current = _high;
                    _phase = Phase.ProbeHigh;
                }
                else
                {
                    Finish(_start);
                }
                break;

            case Phase.ProbeLow:
                _lowOpenness = openness;
                if (_high != _start)
                {
                    _current = _high;
                    _phase = Phase.ProbeHigh;
                }
                else
                {
                    DecideStartDirection();
                }
                break;

            case Phase.ProbeHigh:
                _highOpenness = openness;
                DecideStartDirection();
                break;

            case Phase.Climb:
                // Stopping returns the last frequency that passed, not the one just scored. For
                // example, a standing score of 2.0 at gain 0.15 needs more than 2.3, so a reading
                // of 2.2 ends the climb at the standing frequency.
                if (!IsSubstantialGain(openness, _standingOpenness))
                {
                    Finish(_standing);
                    break;
                }

                _standing = _current;
                _standingOpenness = openness;
                WelvalixTestFrequency next = WelvalixParamStepper.NextFrequency(_current, _climbDir, FreqNav);
                // Reaching the end of the range right after a gain ends the plan on the frequency
                // just scored.
                if (next == _current)
                {
                    Finish(_standing);
                }
                else
                {
                    _current = next;
                }
                break;
        }
    }

    private void DecideStartDirection()
    {
        bool hasLow = _low != _start;
        bool hasHigh = _high != _start;

        WelvalixTestFrequency best;
        double bestOpenness;
        int direction;
        // On equal scores the lower neighbour wins, and a lone neighbour is chosen without
        // comparison.
        if (hasLow && (!hasHigh || _lowOpenness >= _highOpenness))
        {
            best = _low;
            bestOpenness = _lowOpenness;
            direction = -1;
        }
        else
        {
            best = _high;
            bestOpenness = _highOpenness;
            direction = 1;
        }

        // The best neighbour must beat the start by the gain; otherwise the start is kept, even if
        // the neighbour scored slightly higher.
        if (!IsSubstantialGain(bestOpenness, _startOpenness))
        {
            Finish(_start);
            return;
        }

        _standing = best;
        _standingOpenness = bestOpenness;
        _climbDir = direction;
        WelvalixTestFrequency next = WelvalixParamStepper.NextFrequency(best, direction, FreqNav);
        if (next == best)
        {
            // A winning neighbour that is itself at the end of the range becomes the result
            // without any climb step.
            Finish(best);
            return;
        }
        _current = next;
        _phase = Phase.Climb;
    }

    /// <summary>
    /// The comparison is strict against a scaled reference. With a reference of 0 any positive
    /// score passes, and with a gain of 0 an equal score still fails.
    /// </summary>
    private bool IsSubstantialGain(double candidate, double reference)
        => candidate > reference * (1.0 + _gain);

    private void Finish(WelvalixTestFrequency f)
    {
        _result = f;
        // Current is set to the result as well, so a caller that reads Current after completion
        // sees the chosen frequency.
        _current = f;
        _phase = Phase.Done;
    }
}
