/*
 * Maps tuning requests onto fixed ascending ladders of enum rungs. Callers either jump to the rung
 * closest to a numeric target or move one rung up or down. The clamp and floor helpers pull a rung
 * back inside the 5 V ceiling and the 500 Ω floor. Every comparison uses the members' integer
 * values, read as mV, Hz or Ω, so the arrays must stay sorted ascending for the floor search and
 * for stepping to mean higher and lower. Voltage and frequency ladders are shared by all variants;
 * only the resistance ladder depends on the variant.
 */
using WELVALIX.Instrument.Models;

namespace WELVALIX.Instrument.Manager;

/// <summary>
/// Pure stepping/limit math for the tuning controls. Walks the FIXED ladders:
/// the WelvalixTestVoltage/WelvalixTestFrequency/WelvalixResistance members listed here are
/// the ONLY rungs. Kept free of UI/driver state so the step/limit rules can
/// be tested without hardware.
/// </summary>
public static class WelvalixParamStepper
{
    /// <summary>
    /// Hard voltage limit in mV. <see cref="ClampVoltageToLimit"/> caps any
    /// voltage above it at V5.
    /// </summary>
    public const int LimitMaxVoltageMv = 5000;

    /// <summary>
    /// Hard resistance floor in Ω. <see cref="FloorResistanceToLimit"/> raises
    /// a resistance below it to the variant's lowest rung at or above it.
    /// </summary>
    public const int LimitMinResistanceOhms = 500;

    // Fixed voltage (mV) and frequency (Hz) ladders, ascending.
    private static readonly WelvalixTestVoltage[] AllVoltages =
    [
        WelvalixTestVoltage.V0_2, WelvalixTestVoltage.V0_4, WelvalixTestVoltage.V0_6, WelvalixTestVoltage.V0_8,
        WelvalixTestVoltage.V1, WelvalixTestVoltage.V2, WelvalixTestVoltage.V3, WelvalixTestVoltage.V4,
        WelvalixTestVoltage.V5, WelvalixTestVoltage.V7_5, WelvalixTestVoltage.V10
    ];

    /// <summary>
    /// Seven frequency rungs. Step looks up positions in this array, so its order defines what the
    /// next higher frequency is.
    /// </summary>
    private static readonly WelvalixTestFrequency[] AllFrequencies =
    [
        WelvalixTestFrequency.Hz10, WelvalixTestFrequency.Hz20, WelvalixTestFrequency.Hz50, WelvalixTestFrequency.Hz100,
        WelvalixTestFrequency.Hz200, WelvalixTestFrequency.Hz500, WelvalixTestFrequency.Hz1000
    ];

    // WELVALIX100-class boards: R100/R1K/R10K; all other variants: the full
    // R50→R10K ladder. Both ascending.
    private static readonly WelvalixResistance[] ResistancesWelvalix100 =
        [WelvalixResistance.R100, WelvalixResistance.R1K, WelvalixResistance.R10K];

    /// <summary>
    /// Starts at R50, below the 500 Ω floor, so FloorResistanceToLimit can have to walk past
    /// several rungs on this ladder.
    /// </summary>
    private static readonly WelvalixResistance[] ResistancesWelvalix200Plus =
        [WelvalixResistance.R50, WelvalixResistance.R100, WelvalixResistance.R200, WelvalixResistance.R500,
            WelvalixResistance.R1K, WelvalixResistance.R2K, WelvalixResistance.R5K, WelvalixResistance.R10K];

    /// <summary>
    /// Only the WELVALIX100 tag gets the short ladder; every other tag value falls through to the
    /// full one.
    /// </summary>
    private static WelvalixResistance[] ResistancesForVariant(WelvalixVariantTag variant)
        => variant is WelvalixVariantTag.WELVALIX100
            ? ResistancesWelvalix100
            : ResistancesWelvalix200Plus;

    /// <summary>
    /// Voltage clamp: anything above <see cref="LimitMaxVoltageMv"/> stops at
    /// exactly 5 V.
    /// </summary>
    public static WelvalixTestVoltage ClampVoltageToLimit(WelvalixTestVoltage v)
        => (int)v <= LimitMaxVoltageMv ? v : WelvalixTestVoltage.V5;

    /// <summary>
    /// Resistance floor: a resistance BELOW the floor is raised to the
    /// variant's lowest rung still ≥ the floor.
    /// </summary>
    public static WelvalixResistance FloorResistanceToLimit(WelvalixResistance r, WelvalixVariantTag variant)
    {
        // Rungs at or above the floor pass through unchanged, and the variant is consulted only
        // for a rung below it.
        if ((int)r >= LimitMinResistanceOhms)
            return r;
        WelvalixResistance[] set = ResistancesForVariant(variant);
        // Because the set is ascending, the first rung that meets the floor is the lowest one
        // above it. With Ω-valued members, R100 floors to R1K on a WELVALIX100-class board and to
        // R500 on other variants.
        foreach (WelvalixResistance candidate in set) // ascending Ohms order
        {
            if ((int)candidate >= LimitMinResistanceOhms)
                return candidate;
        }
        return set[^1]; // defensive: fall back to the top rung
    }

    /// <summary>Nearest member of the fixed voltage ladder to a given mV target.</summary>
    public static WelvalixTestVoltage NearestVoltage(int targetMv, WelvalixVariantTag variant = default)
        => NearestByValue(AllVoltages, targetMv, v => (int)v);

    /// <summary>Nearest member of the fixed frequency ladder to a given Hz target.</summary>
    public static WelvalixTestFrequency NearestFrequency(int targetHz, WelvalixVariantTag variant)
        => NearestByValue(AllFrequencies, targetHz, f => (int)f);

    /// <summary>Nearest member of the variant resistance ladder to a given Ω target.</summary>
    public static WelvalixResistance NearestResistance(int targetOhms, WelvalixVariantTag variant)
        => NearestByValue(ResistancesForVariant(variant), targetOhms, r => (int)r);

    /// <summary>
    /// Linear scan for the rung whose value is closest to the target. The strict less-than keeps
    /// the earlier, lower rung on a tie. With Ω-valued members, a 150 Ω target lies 50 from both
    /// R100 and R200 and returns R100. The set must be non-empty, and every ladder here is.
    /// </summary>
    private static T NearestByValue<T>(T[] set, int target, Func<T, int> toValue)
    {
        int best = 0;
        int bestDiff = Math.Abs(toValue(set[0]) - target);
        for (int i = 1; i < set.Length; i++)
        {
            int diff = Math.Abs(toValue(set[i]) - target);
            if (diff < bestDiff)
            {
                bestDiff = diff;
                best = i;
            }
        }
        return set[best];
    }

    /// <summary>One ladder rung toward higher (direction &gt; 0) / lower
    /// (direction &lt; 0) Vpp; saturates at the ladder ends.</summary>
    public static WelvalixTestVoltage NextVoltage(WelvalixTestVoltage current, int direction, WelvalixVariantTag variant)
        => Step(AllVoltages, current, direction);

    /// <summary>
    /// Same saturating one-rung step as NextVoltage, over the frequency ladder; direction 0 returns
    /// the current rung.
    /// </summary>
    public static WelvalixTestFrequency NextFrequency(WelvalixTestFrequency current, int direction, WelvalixVariantTag variant)
        => Step(AllFrequencies, current, direction);

    /// <summary>One rung step along the variant resistance ladder. If the
    /// current resistance is not on the variant's ladder, the step starts
    /// from the nearest rung; saturates at the ends.</summary>
    public static WelvalixResistance NextResistance(WelvalixResistance current, int direction, WelvalixVariantTag variant)
    {
        WelvalixResistance[] set = ResistancesForVariant(variant);
        int idx = Array.IndexOf(set, current);
        // An off-ladder rung is first snapped to its nearest rung, with ties going to the lower
        // rung as in NearestByValue. With Ω-valued members, R50 on the WELVALIX100 ladder snaps to
        // R100; stepping up then gives R1K and stepping down stays at R100.
        if (idx < 0)
        {
            int cur = (int)current;
            idx = 0;
            int bestDiff = Math.Abs((int)set[0] - cur);
            for (int i = 1; i < set.Length; i++)
            {
                int diff = Math.Abs((int)set[i] - cur);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    idx = i;
                }
            }
        }
        return StepIndex(set, idx, direction);
    }

    /// <summary>
    /// Exact-match lookup only; unlike NextResistance it does not snap to the nearest rung.
    /// </summary>
    private static T Step<T>(T[] set, T current, int direction) where T : Enum
    {
        int idx = Array.IndexOf(set, current);
        if (idx < 0)
            idx = 0; // defensive: an off-ladder rung drops to the ladder bottom
        return StepIndex(set, idx, direction);
    }

    /// <summary>
    /// Only the sign of direction matters: +3 moves one rung like +1, and 0 leaves idx unchanged.
    /// The index is pinned to 0..Length-1, so the top and bottom rungs saturate instead of
    /// wrapping.
    /// </summary>
    private static T StepIndex<T>(T[] set, int idx, int direction)
    {
        if (direction > 0)
            idx = Math.Min(idx + 1, set.Length - 1);
        else if (direction < 0)
            idx = Math.Max(idx - 1, 0);
        return set[idx];
    }
}
