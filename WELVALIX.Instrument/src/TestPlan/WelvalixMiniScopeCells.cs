/*
 * Builds the list of small preview cells for the selected pin. It finds the pin and gathers every
 * pin sharing its component key, ordered by pin number. It then returns either the pin's two
 * neighbours in Pin-Before/After mode or a window of at most maxCells pins in Plan-Wide mode.
 * CellFor turns each pin into a Cell with its golden and last DUT traces, status colour and axis
 * settings, and the shared Blank cell fills any gap. The result depends only on the arguments and
 * nothing is cached.
 */
using WELVALIX.Core.UI.Welvalix;

namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Pure logic: produce the mini-scope cell list for a given mode + selected
/// pin. Cells mirror the Auto Measure canvas projection (Golden + Dut
/// polylines on a shared X-Y frame) but in a small watch-window form. Unit
/// test target — no Avalonia dependency.
/// </summary>
public static class WelvalixMiniScopeCells
{
    /// <summary>One small-multiples cell. Renderer reads this; tests assert
    /// against it.</summary>
    public readonly record struct Cell
    {
        public required string Label { get; init; }
        public required string ColourHex { get; init; }
        /// <summary>Pin UID this cell represents. Used for click-to-navigate and
        /// auto-center scroll-into-view.</summary>
        public string PinUid { get; init; }
        public bool IsPresent { get; init; }
        /// <summary>When <c>true</c> the cell renders as <see cref="Label"/>-only
        /// with no signature data (for placeholder cells at the ends of a
        /// Pin-Before / Pin-After window with no actual neighbour).</summary>
        public bool IsEmpty { get; init; }
        public double[]? GoldenV { get; init; }
        public double[]? GoldenI { get; init; }
        public double[]? DutV { get; init; }
        public double[]? DutI { get; init; }
        /// <summary>Test voltage for the X-axis, V.</summary>
        public double AxisVoltageV { get; init; }
        /// <summary>Resistance range for the Y-axis, Ω.</summary>
        public double AxisResistanceOhms { get; init; }
    }

    /// <summary>Produce the cell list for (plan, selected pin, mode).
    /// <paramref name="maxCells"/> caps the row width in Plan-Wide mode
    /// (clamped to 1..32). Default 16 cells. Caller can override.</summary>
    public static IReadOnlyList<Cell> ForSelection(WelvalixPlanFile? plan, string? selectedPinUid, WelvalixMiniScopeMode mode, int maxCells = 16)
    {
        // A null plan or empty UID short-circuits; an unknown UID also gives null, which the next
        // check handles the same way.
        WelvalixPlanPin? selected = plan is null || string.IsNullOrEmpty(selectedPinUid)
            ? null
            : plan.Pins.FirstOrDefault(p => p.Uid == selectedPinUid);

        // No plan / no pin: Pin-Before/After shows two blank stub cells so
        // the panel doesn't collapse; every other mode shows no cells.
        if (plan is null || selected is null)
        {
            if (mode != WelvalixMiniScopeMode.PreviousNext)
                return Array.Empty<Cell>();
            return new[] { Blank, Blank };
        }

        // All pins belonging to the same "component" — by ComponentUid when
        // set, else by Label (matches how the Pin Map groups pins).
        string compKey = WelvalixPinMarkerBuilder.ComponentKey(selected);
        List<WelvalixPlanPin> sameComp = plan.Pins
            .Where(p => WelvalixPinMarkerBuilder.ComponentKey(p) == compKey)
            .OrderBy(p => p.PinNumber)
            .ToList();

        // The selected pin always matches its own key, so it is in sameComp and selIdx is never -1
        // here.
        int selIdx = sameComp.FindIndex(p => p.Uid == selectedPinUid);

        if (mode == WelvalixMiniScopeMode.PreviousNext)
        {
            // The pin before and the pin after the selected one; a blank
            // cell stands in where there is no neighbour.
            WelvalixPlanPin? before = selIdx - 1 >= 0 ? sameComp[selIdx - 1] : null;
            WelvalixPlanPin? after = selIdx + 1 < sameComp.Count ? sameComp[selIdx + 1] : null;
            // The order is fixed as before, then after; a missing neighbour becomes Blank through
            // CellFor(null).
            return new[] { CellFor(before, selectedPinUid), CellFor(after, selectedPinUid) };
        }

        // Plan-Wide: windowed cell list, max MaxCells wide. If the plan is
        // short enough to fit entirely, no windowing needed. Otherwise the
        // window starts at the selected pin, clamped at the plan end so it
        // is always full.
        int totalMax = System.Math.Clamp(maxCells, 1, 32);
        // totalMax is the clamped maxCells, e.g. 0 becomes 1 and 50 becomes 32.
        if (sameComp.Count <= totalMax)
        {
            // All pins fit — render the full plan; no window.
            return sameComp.Select(p => CellFor(p, selectedPinUid)).ToList();
        }
        // Worked example: 40 pins with totalMax 16 and the selected pin at index 30 give min(30,
        // 24) = 24, so indices 24..39 show and the window stays full. The selected pin at index 5
        // gives 5..20, with it first.
        int planStart = System.Math.Min(selIdx, sameComp.Count - totalMax);
        if (planStart < 0) planStart = 0;
        return sameComp.Skip(planStart).Take(totalMax)
            .Select(p => CellFor(p, selectedPinUid)).ToList();
    }

    /// <summary>
    /// Golden traces come from GoldenSignature and DUT traces from LastDutSignature. Axis voltage
    /// and resistance come from the golden signature, else the DUT one, else 0. IsPresent marks
    /// only the selected pin.
    /// </summary>
    private static Cell CellFor(WelvalixPlanPin? pin, string selectedPinUid)
    {
        if (pin is null) return Blank;
        WelvalixPlanSignature? gold = pin.GoldenSignature;
        // Last captured DUT trace, regardless of pass/fail.
        WelvalixPlanSignature? dut = pin.LastDutSignature;
        WelvalixPlanSignature? refSig = gold ?? dut;
        return new Cell
        {
            Label = LabelFor(pin),
            ColourHex = WelvalixPinMarkerBuilder.ColourFor(WelvalixPinMarkerBuilder.EffectiveStatus(pin)),
            PinUid = pin.Uid,
            IsPresent = pin.Uid == selectedPinUid,
            IsEmpty = false,
            GoldenV = gold?.V,
            GoldenI = gold?.I,
            DutV = dut?.V,
            DutI = dut?.I,
            AxisVoltageV = refSig?.TestVoltageV ?? 0,
            AxisResistanceOhms = refSig?.ResistanceOhms ?? 0,
        };
    }

    /// <summary>
    /// A pin number above 0 wins, e.g. 7 gives "Pin 7"; a pin with number 0 falls back to its
    /// label, or "" if that is null.
    /// </summary>
    private static string LabelFor(WelvalixPlanPin pin) =>
        pin.PinNumber > 0 ? $"Pin {pin.PinNumber}" : pin.Label ?? "";

    /// <summary>
    /// A shared placeholder with IsEmpty set and no traces. PinUid is left at its default of null
    /// and both axes are 0.
    /// </summary>
    private static readonly Cell Blank = new()
    {
        Label = "",
        ColourHex = "", // renderer should treat empty string as no fill
        IsEmpty = true,
    };
}
