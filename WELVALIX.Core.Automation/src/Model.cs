/*
 * Declares the immutable records that a workflow document deserializes into, together with the
 * enum for a run's state. The abstract WorkflowStep base tells System.Text.Json which concrete
 * step record to build from the JSON "kind" tag, and serializing writes that tag back, so a step
 * list round-trips without custom converters. ExpectedInput describes the values an operator step
 * asks for. The types hold data only, with no behaviour or shared state.
 */
using System.Text.Json.Serialization;

namespace WELVALIX.Core.Automation;

// Lifecycle state of a running workflow.
public enum AutomationState { Idle, Running, Paused, Done, Aborted, Error }

// One input the operator must supply and verify during a step.
public sealed record ExpectedInput
{
    /// <summary>
    /// The empty default means a JSON object that omits the name still gives a non-null string,
    /// because the serializer keeps the initializer value for missing properties.
    /// </summary>
    public string Name { get; init; } = "";
    public string Type { get; init; } = "string";
    public string? Unit { get; init; }
    /// <summary>
    /// An input counts as required unless the document sets this to false explicitly.
    /// </summary>
    public bool Required { get; init; } = true;
    public double? Tolerance { get; init; }
}

// One step of a workflow document. A closed sealed hierarchy discriminated by "kind"
// so every step kind round-trips through one polymorphic serializer.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ConfigureStep), "configure")]
[JsonDerivedType(typeof(WaitForStabilityStep), "waitForStability")]
[JsonDerivedType(typeof(WaitForOperatorStep), "waitForOperator")]
[JsonDerivedType(typeof(WaitForBusEventStep), "waitForBusEvent")]
[JsonDerivedType(typeof(WaitForTimeStep), "waitForTime")]
[JsonDerivedType(typeof(MeasureStep), "measure")]
[JsonDerivedType(typeof(EvaluateStep), "evaluate")]
[JsonDerivedType(typeof(RecordStep), "record")]
[JsonDerivedType(typeof(SkipStep), "skip")]
[JsonDerivedType(typeof(RecordingStep), "recording")]
public abstract record WorkflowStep;

public sealed record ConfigureStep : WorkflowStep
{
    /// <summary>
    /// This has no initializer, so it stays null when the document omits it.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Set { get; init; }
}

public sealed record WaitForStabilityStep : WorkflowStep
{
    public string Predicate { get; init; } = "";
    public int MaxMs { get; init; }
}

public sealed record WaitForOperatorStep : WorkflowStep
{
    public string Prompt { get; init; } = "";
    /// <summary>
    /// The shared empty array default means a step that lists no inputs enumerates as empty instead
    /// of null.
    /// </summary>
    public IReadOnlyList<ExpectedInput> ExpectedInputs { get; init; } = Array.Empty<ExpectedInput>();
}

public sealed record WaitForBusEventStep : WorkflowStep
{
    public string Type { get; init; } = "";
    public string? Src { get; init; }
    public int MaxMs { get; init; }
    public IReadOnlyDictionary<string, object?>? Fields { get; init; }
}

public sealed record WaitForTimeStep : WorkflowStep
{
    public int Ms { get; init; }
}

public sealed record MeasureStep : WorkflowStep
{
    /// <summary>
    /// This has no initializer, so a missing channel deserializes as null rather than an empty
    /// string.
    /// </summary>
    public string Channel { get; init; }
}

public sealed record EvaluateStep : WorkflowStep
{
    /// <summary>
    /// This has no default, so it is null when the document omits it.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Params { get; init; }
}

public sealed record RecordStep : WorkflowStep
{
    public string Field { get; init; } = "";
}

public sealed record SkipStep : WorkflowStep
{
    public string Predicate { get; init; } = "";
}

public sealed record RecordingStep : WorkflowStep
{
    public string Action { get; init; } = "";
}
