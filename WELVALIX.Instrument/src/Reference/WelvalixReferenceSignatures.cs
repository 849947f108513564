/*
 * Builds the fixed legend of reference I-V curves once, when WelvalixReferenceSignatures is first used,
 * and exposes it as a read-only list. Build appends one WelvalixReferenceSignature per entry through a
 * local Add helper that unpacks the (V, I) tuple returned by an WelvalixReferenceCurve generator. The
 * list order is therefore exactly the order of the Add calls below, grouped by fault, passive,
 * reactive, semiconductor and combination entries. Nothing here measures or compares; callers only
 * read names, categories, descriptions and arrays.
 */
using System.Collections.Generic;

namespace WELVALIX.Instrument.Reference;

/// <summary>
/// The general catalog of static reference signatures: one curve per component family the
/// user may test, generated as a 2D current-voltage trace. Diodes, zeners, LEDs, resistors,
/// capacitors, inductors, a shorted branch, and simple combinations of these.
///
/// These are static, hand-tuned ideal shapes, not a mathematical model. They are a legend
/// the user watches while probing: the live curve should resemble the matching entry. It is
/// a visual guide, not an exact match.
/// </summary>
public static class WelvalixReferenceSignatures
{
    /// <summary>
    /// Runs once, from the All initializer; each call allocates a fresh list and regenerates every
    /// curve.
    /// </summary>
    private static List<WelvalixReferenceSignature> Build()
    {
        List<WelvalixReferenceSignature> list = new List<WelvalixReferenceSignature>();
        void Add(string name, string cat, string desc,
                 (double[] V, double[] I) curve) => list.Add(new WelvalixReferenceSignature(name, cat, desc, curve.V, curve.I));

        // ---- Faults: the easiest to spot. ----
        Add("Open Circuit", "Fault", "No connection: a flat horizontal line as the voltage swings, with no current.",
            WelvalixReferenceCurve.Resistor(1e9));
        // The Resistor arguments in this catalog rise from 0.0 here through 0.05, 0.2, 1.0 and 5.0
        // to 1e9 for the open entries, and the descriptions go from vertical to flat in the same
        // order; Mid Resistor's 1.0 is the one its description ties to the test range.
        Add("Short Circuit", "Fault", "A dead short: a near-vertical line, full current with almost no voltage.",
            WelvalixReferenceCurve.Resistor(0.0));
        Add("Partial (Resistive) Short", "Fault", "A low-ohm leak: a steep line tilted just off vertical. Solder residue or contamination.",
            WelvalixReferenceCurve.Resistor(0.05));

        // ---- Passives. ----
        Add("Low Resistor", "Passive", "A low resistance: a steep diagonal through the origin, leaning toward vertical.",
            WelvalixReferenceCurve.Resistor(0.2));
        Add("Mid Resistor", "Passive", "A straight 45 degree diagonal through the origin: resistance equal to the test range.",
            WelvalixReferenceCurve.Resistor(1.0));
        Add("High Resistor", "Passive", "A shallow, nearly flat diagonal: a high resistance passing little current.",
            WelvalixReferenceCurve.Resistor(5.0));

        // Capacitor arguments run opposite to the capacitor size named in the descriptions: 0.18
        // is paired with Large Capacitor and 6.0 with Small Capacitor, so new entries should keep
        // that direction.
        Add("Capacitor", "Reactive", "An open ellipse with current leading voltage: a capacitor near the test reactance.",
            WelvalixReferenceCurve.Capacitor(1.0));
        Add("Small Capacitor", "Reactive", "A thin open loop hugging the voltage axis: a small capacitor passing little current.",
            WelvalixReferenceCurve.Capacitor(6.0));
        Add("Large Capacitor", "Reactive", "A tall open loop hugging the current axis: a large capacitor passing plenty of current.",
            WelvalixReferenceCurve.Capacitor(0.18));

        // Inductor follows the same direction as Capacitor here: 6.0 gives the thinner,
        // high-reactance Large Inductor loop.
        Add("Inductor", "Reactive", "An open ellipse spinning opposite a capacitor: current lags the voltage.",
            WelvalixReferenceCurve.Inductor(1.0));
        Add("Large Inductor", "Reactive", "A thin loop near the voltage axis with the inductor lean: a high-reactance coil.",
            WelvalixReferenceCurve.Inductor(6.0));

        // ---- More capacitive variants. ----
        Add("Leaky / Lossy Capacitor", "Reactive",
            "A tilted open ellipse: a capacitor with leakage leaning toward a resistive line.",
            WelvalixReferenceCurve.ParallelRC(3.0, 1.0));
        // ParallelRC takes two arguments; the leaky capacitor uses (3.0, 1.0) and the
        // resistor-with-capacitor combination uses (1.0, 1.0), so only the first argument differs
        // between those two.
        Add("MOSFET Gate (Capacitive)", "Reactive",
            "A thin, near-flat ellipse with a faint tilt: a healthy insulated gate behaves as a small cap.",
            WelvalixReferenceCurve.ParallelRC(20.0, 5.0));

        // ---- More inductive variants. ----
        Add("Relay / Transformer Coil", "Reactive",
            "A tilted inductor loop: a real winding has resistance, so the inductive ellipse leans toward a resistive line.",
            WelvalixReferenceCurve.SeriesRL(0.4, 1.2));
        Add("Ferrite Bead / Choke", "Reactive",
            "A steep, nearly vertical line with a slight inductive open: a low-resistance bead with a little reactance.",
            WelvalixReferenceCurve.SeriesRL(0.12, 0.4));

        // ---- Series R + C (capacitive branch). ----
        Add("Coupling / DC-Blocking Capacitor", "Reactive",
            "An open ellipse tilted by series resistance: a coupling cap feeding a resistive load.",
            WelvalixReferenceCurve.SeriesRC(0.6, 1.0));
        // The healthy and failing electrolytics share the second SeriesRC argument, 0.25, and
        // differ only in the first, 0.3 against 1.2, which their descriptions match to low and
        // high ESR.
        Add("Electrolytic Capacitor (Healthy)", "Reactive",
            "A tall open loop hugging the current axis with only a slight tilt: a good electrolytic with low ESR.",
            WelvalixReferenceCurve.SeriesRC(0.3, 0.25));

        // ---- Diodes: an L (blocking one way, conducting past the knee). ----
        Add("Silicon Diode", "Semiconductor",
            "An L: no current until the 0.6 V knee, then a steep rise on one polarity only.",
            WelvalixReferenceCurve.Diode(0.2, +1, 0.05));
        // DiodeWithLeak takes the three Diode arguments plus a fourth; the Schottky uses 12.0 and
        // the Leaky / Slightly-Shorted Diode uses 6.0, the entry described as leaking more.
        Add("Schottky Diode", "Semiconductor",
            "An L with an early, soft knee and slight reverse leakage: it conducts sooner than silicon.",
            WelvalixReferenceCurve.DiodeWithLeak(0.1, +1, 0.05, 12.0));
        // The first Diode argument tracks the knee position in the descriptions: 0.2 for silicon,
        // 0.4 for the two-diode bridge path, 0.6 for the LED. A third argument of 1.0 instead of
        // 0.05 is used for the resistor-in-series entry described as a sloped ramp.
        Add("LED", "Semiconductor",
            "An L with a high knee well out toward the edge: a high turn-on light emitting diode.",
            WelvalixReferenceCurve.Diode(0.6, +1, 0.05));
        Add("Zener Diode", "Semiconductor",
            "A two-knee chair: a forward knee near zero plus a reverse breakdown knee further out.",
            WelvalixReferenceCurve.Zener(0.2, 0.7, 0.06));
        Add("Bridge Rectifier (One Diagonal)", "Semiconductor",
            "An L with the knee pushed out: two diodes in series, so the turn-on roughly doubles.",
            WelvalixReferenceCurve.Diode(0.4, +1, 0.08));

        // ---- BJT and FET junctions. ----
        Add("BJT Base-Emitter Junction", "Semiconductor",
            "A lopsided chair: a forward 0.6 V knee plus a low reverse breakdown out near the edge.",
            WelvalixReferenceCurve.Zener(0.2, 0.85, 0.06));
        Add("BJT Collector-Emitter (Off)", "Semiconductor",
            "With no base drive the collector-emitter path is open: a flat horizontal line.",
            WelvalixReferenceCurve.Resistor(1e9));
        // A second Diode argument of -1, where every other diode uses +1, matches this entry's
        // description of conduction on the negative side.
        Add("MOSFET Body Diode", "Semiconductor",
            "A diode L conducting on the negative side: the intrinsic source-to-drain body diode.",
            WelvalixReferenceCurve.Diode(0.2, -1, 0.05));

        // ---- Clamps and surge protection: conduct hard at a rated voltage. ----
        Add("TVS / Transient Suppressor", "Semiconductor",
            "A flat middle with a sharp symmetric knee near each edge: a bidirectional clamp that conducts hard at its rated voltage.",
            WelvalixReferenceCurve.AntiParallelDiodes(0.55, 0.05));
        // The TVS and varistor share AntiParallelDiodes with close first arguments; the second,
        // 0.05 against 0.25, matches the sharp versus soft knee in their descriptions.
        Add("Varistor / MOV (Surge Absorber)", "Semiconductor",
            "A symmetric pinch with a soft, rounded knee: a metal-oxide varistor conducts more gradually than a TVS.",
            WelvalixReferenceCurve.AntiParallelDiodes(0.50, 0.25));
        // ClampedCapacitor's last argument is -1 in every use here, each described as clamped on
        // one side; the first argument alone separates this entry from the two Logic Power Rail
        // entries.
        Add("MOSFET Drain-Source (Off)", "Semiconductor",
            "A cap loop clamped on one side: the output capacitance opens the loop, the body diode limits the reverse rail.",
            WelvalixReferenceCurve.ClampedCapacitor(0.8, 0.07, 0.04, -1));

        // ---- Combinations. ----
        Add("Resistor in Series with a Diode", "Combination",
            "A sloped L: blocked one way, then a resistive ramp instead of a vertical wall.",
            WelvalixReferenceCurve.Diode(0.2, +1, 1.0));
        Add("Anti-Parallel / Back-to-Back Diodes", "Combination",
            "A symmetric double L: conduction both ways, as in clamp and protection networks.",
            WelvalixReferenceCurve.AntiParallelDiodes(0.2, 0.05));
        Add("Resistor in Parallel with a Capacitor", "Combination",
            "A tilted open ellipse between a line and a loop: the resistor tilts it, the cap opens it.",
            WelvalixReferenceCurve.ParallelRC(1.0, 1.0));

        // ---- More faults / bad-health variants. ----
        Add("Leaky / Slightly-Shorted Diode", "Fault",
            "A diode L whose blocked arm tilts: a degraded diode leaking where it should block.",
            WelvalixReferenceCurve.DiodeWithLeak(0.2, +1, 0.05, 6.0));

        // ---- Power and logic paths. ----
        Add("Logic Power Rail (Decoupled)", "Combination",
            "A leaning open loop clamped on one side only: the decoupling cap opens the loop while the chip's ESD diode limits the negative rail near -0.5 V.",
            WelvalixReferenceCurve.ClampedCapacitor(0.4, 0.07, 0.04, -1));
        Add("Logic Power Rail (Lightly Decoupled)", "Combination",
            "The same one-sided ESD clamp with less bus capacitance: a wider, more open loop as more of the drive falls across the rail.",
            WelvalixReferenceCurve.ClampedCapacitor(1.2, 0.07, 0.04, -1));
        Add("Logic Input Pin (ESD-Clamped)", "Combination",
            "A small loop clamped on both rails near 0.6 V: the pin's input capacitance opens it, the ESD diodes limit it each way.",
            WelvalixReferenceCurve.DoublyClampedCapacitor(2.5, 0.12, 0.06));
        Add("Failing Electrolytic (High ESR)", "Fault",
            "A cap loop tilted hard toward a resistive line: a dried-out electrolytic whose series resistance has climbed.",
            WelvalixReferenceCurve.SeriesRC(1.2, 0.25));

        return list;
    }

    /// <summary>
    /// Initialized once per type, so every caller shares the same list instance and the same curve
    /// arrays. IReadOnlyList blocks adding or removing entries through this property, but the
    /// arrays inside each record are ordinary double arrays.
    /// </summary>
    public static IReadOnlyList<WelvalixReferenceSignature> All { get; } = Build();
}
