/*
 * Expands a CalStepTable into one flat Workflow for the DUT source, emitting a fixed group of
 * steps per calibration event whose shape the CalMode decides. All modes share only the first and
 * last step of each group, the DUT configure and the record, so a change to either holds for every
 * mode. Prefix and ReferenceVerbs build the verb maps that the configure steps carry.
 */
using WELVALIX.Core.Automation;

namespace WELVALIX.Core.Calibration;

/// <summary>
/// Cal mode selector:
/// <list type="bullet">
///   <item><description><see cref="Manual"/> — the operator sets up the step
///   and enters the reference reading.</description></item>
///   <item><description><see cref="SemiAuto"/> — the program sets the DUT and
///   (when given) the reference's function/range; the operator sets up the
///   source and confirms before the reference is measured.</description></item>
///   <item><description><see cref="Auto"/> — the settle step waits for
///   stability and continues unattended to the reference measurement.</description></item>
/// </list>
/// </summary>
public enum CalMode
{
    Auto,
    Manual,
    SemiAuto,
}

/// <summary>
/// Compiles a <see cref="CalStepTable"/> and <see cref="CalMode"/> into a
/// runnable <see cref="Workflow"/>. One event → ConfigureStep (DUT verbs) →
/// operator entry of the reference (manual) OR reference-programming (only when
/// <see cref="CalStep.ReferenceFunction"/> is set) → operator prompt (semi-auto
/// only) → WaitForStability → Measure (reference) → Record named by
/// <see cref="CalStep.Id"/>.
/// </summary>
public static class CalWorkflowCompiler
{
    /// <summary>Default settle window (25 s).</summary>
    public const int DefaultSettleMs = 25000;
    /// <summary>
    /// Compiles a <see cref="CalStepTable"/> + <see cref="CalMode"/> into a Workflow
    /// targeting <paramref name="dutSrc"/> — the connected instrument being calibrated.
    /// </summary>
    public static Workflow Compile(CalStepTable table, string dutSrc, CalMode mode, int settleMs = DefaultSettleMs)
    {
        // Checked before the table is read, so a missing DUT fails even for an empty table; an
        // empty table otherwise yields a Workflow with no steps.
        if (string.IsNullOrEmpty(dutSrc)) throw new ArgumentException("dutSrc (the instrument being calibrated) is required.", nameof(dutSrc));
        var steps = new List<WorkflowStep>();
        foreach (var s in table.Steps)
        {
            // Keys gain the "dut." prefix, e.g. {"range": "10V"} becomes {"dut.range": "10V"}; a
            // step with no verbs still gets an empty ConfigureStep.
            steps.Add(new ConfigureStep { Set = Prefix("dut.", s.SetVerbs) });
            // Manual emits three steps per event (configure, operator entry, record), with no
            // reference programming, settling or measurement, because the operator types the
            // reference value.
            if (mode == CalMode.Manual)
            {
                steps.Add(new WaitForOperatorStep
                {
                    Prompt = s.Label,
                    ExpectedInputs = new[] { new ExpectedInput { Name = "reference", Type = "number", Unit = s.TargetUnit, Required = true } },
                });
            }
            else
            {
                // In Auto a step with ReferenceFunction gives five steps per event and one without
                // gives four; SemiAuto adds the Ready prompt, making six or five.
                if (s.ReferenceFunction is not null) steps.Add(new ConfigureStep { Set = ReferenceVerbs(s) });
                if (mode == CalMode.SemiAuto) steps.Add(new WaitForOperatorStep { Prompt = $"Set up {s.Label}: change the range resistor + set the supply, then click Ready." });
                steps.Add(new WaitForStabilityStep { Predicate = "settled", MaxMs = settleMs });
                steps.Add(new MeasureStep { Channel = "reference" });
            }
            // Added in every mode; two steps sharing an Id produce two RecordSteps with the same
            // Field.
            steps.Add(new RecordStep { Field = s.Id });
        }
        return new Workflow { SchemaVersion = 1, TargetInstrument = dutSrc, Steps = steps };
    }

    private static IReadOnlyDictionary<string, object> Prefix(string prefix, IReadOnlyDictionary<string, object> verbs)
    {
        var d = new Dictionary<string, object>(verbs.Count);
        foreach (var (k, v) in verbs) d[prefix + k] = v;
        return d;
    }

    private static IReadOnlyDictionary<string, object> ReferenceVerbs(CalStep s)
    {
        // The null-forgiving operator relies on Compile calling this only when ReferenceFunction
        // is set; a range is added only alongside a function.
        var d = new Dictionary<string, object> { ["ref.function"] = s.ReferenceFunction! };
        if (s.ReferenceRange is not null) d["ref.range"] = s.ReferenceRange;
        return d;
    }
}
