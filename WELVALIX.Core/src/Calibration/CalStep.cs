/*
 * Holds a calibration protocol as data: each step carries the DUT verbs, target unit, operator
 * label, an Id that names its recorded field, and optional reference settings, and CalStepTable
 * keeps the steps in run order.
 */
namespace WELVALIX.Core.Calibration;

/// <summary>
/// Ordered step kind.
/// </summary>
public enum CalStepKind
{
    DacTrim,
    AdcCapture,
}

/// <summary>
/// One calibration event. SetVerbs are the DUT verbs applied at this step
/// (prefixed with "dut." when compiled). ReferenceFunction/ReferenceRange
/// are optional: when present the reference instrument's function/range
/// are programmed at this step; when absent the operator does it by hand.
/// </summary>
public sealed record CalStep(
    CalStepKind Kind,
    string Id,
    string Label,
    double TargetValue,
    string TargetUnit,
    IReadOnlyDictionary<string, object> SetVerbs,
    string? ReferenceFunction = null,
    string? ReferenceRange = null);

/// <summary>Ordered calibration event list for one protocol.</summary>
public sealed class CalStepTable
{
    public IReadOnlyList<CalStep> Steps { get; }

    public CalStepTable(IReadOnlyList<CalStep> steps)
    {
        // The list is kept as passed, and CalWorkflowCompiler.Compile walks it front to back.
        Steps = steps;
    }
}
