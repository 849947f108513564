/*
 * Declares the wait outcomes and a host callback interface, where measured values travel as plain
 * object from measurement into evaluation and recording.
 */
namespace WELVALIX.Core.Automation;

public enum WaitResult { Met, TimedOut, Cancelled }

public interface IAutomationContext
{
    Task ConfigureAsync(ConfigureStep step, CancellationToken ct);
    Task<WaitResult> WaitForConditionAsync(WorkflowStep step, CancellationToken ct);
    Task<object> MeasureAsync(MeasureStep step, CancellationToken ct);
    Task<bool>   EvaluateAsync(EvaluateStep step, object data, CancellationToken ct);
    Task         RecordAsync(RecordStep step, object data, CancellationToken ct);
    bool         ShouldSkip(SkipStep step);
    /// <summary>
    /// Takes no cancellation token, so a caller's cancellation cannot reach shutdown.
    /// </summary>
    Task         SafeShutdownAsync();
}
