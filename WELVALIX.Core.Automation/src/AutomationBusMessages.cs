/*
 * Builds every message the automation engine publishes on the bus, so each message kind has one
 * fixed type string and field layout. Each public helper fills a fresh field dictionary and passes
 * it to Build, which stamps the type, the source and a microsecond timestamp. Optional payloads
 * (step data, expected inputs, a summary, a pause index) are added only when supplied, so
 * consumers must treat those keys as possibly absent. SystemRecording always uses a fixed source
 * and throws on an unknown action instead of emitting it.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.Core.Automation;

public static class AutomationBusMessages
{
    public const string SystemBufferSrc = "system.buffer";
    
    public static AutomationEvent SystemRecording(string action)
    {
        // Maps the short action word onto a recording message type. Any other word, including a
        // different casing such as "Run", throws before anything is built, so a bad action in a
        // workflow surfaces as an exception in the caller.
        var type = action switch
        {
            "run"   => "recording.run",
            "pause" => "recording.pause",
            "stop"  => "recording.stop",
            _ => throw new ArgumentException(
                    $"Unknown recording action '{action}' (expected run | pause | stop).",
                    nameof(action)),
        };
        return Build(SystemBufferSrc, "configRequest", new Dictionary<string, object>
        {
            ["action"] = type,
        });
    }

    public static long NowMicroseconds()
    {
        var now = DateTimeOffset.UtcNow;
        // Combines whole Unix milliseconds with the sub-millisecond microsecond part (0 to 999) of
        // the same reading. For example, 5 ms with a Microsecond of 250 gives 5250. Both parts
        // come from one captured value, so they stay consistent.
        return now.ToUnixTimeMilliseconds() * 1000L + now.Microsecond;
    }

    public static AutomationEvent StepStarted(string src, int stepIndex, int total, string label, string kind)
        => Build(src, "automation.stepStarted", new Dictionary<string, object>
        {
            ["stepIndex"] = stepIndex,
            ["total"] = total,
            ["label"] = label,
            ["kind"] = kind,
        });

    public static AutomationEvent StepResult(string src, int stepIndex, string status, object? data = null)
    {
        var fields = new Dictionary<string, object>
        {
            ["stepIndex"] = stepIndex,
            ["status"] = status,
        };
        // The data key exists only when a payload is given; a null payload yields a message with
        // just stepIndex and status.
        if (data is not null) fields["data"] = data;
        return Build(src, "automation.stepResult", fields);
    }

    public static AutomationEvent Progress(string src, int stepIndex, int total,
                                            long elapsedMs, long etaMs)
        => Build(src, "automation.progress", new Dictionary<string, object>
        {
            ["stepIndex"] = stepIndex,
            ["total"] = total,
            ["elapsedMs"] = elapsedMs,
            ["etaMs"] = etaMs,
        });

    /// <summary>Emitted on <c>waitForOperator</c> step entry. The UI renders
    /// the modal; the user dismisses it with Acknowledge which causes the UI
    /// to publish <c>automation.operatorAck</c> with <c>value</c> set from
    /// any operator-entered input (if any).</summary>
    public static AutomationEvent OperatorPromptShown(string src, int stepIndex,
                                                       string prompt,
                                                       IReadOnlyList<ExpectedInput>? expectedInputs = null)
    {
        var fields = new Dictionary<string, object>
        {
            ["stepIndex"] = stepIndex,
            ["prompt"]    = prompt,
        };
        if (expectedInputs is not null) fields["expectedInputs"] = expectedInputs;
        return Build(src, "automation.operatorPromptShown", fields);
    }

    public static AutomationEvent Complete(string src, object? summary = null)
    {
        var fields = new Dictionary<string, object>();
        if (summary is not null) fields["summary"] = summary;
        return Build(src, "automation.complete", fields);
    }

    public static AutomationEvent Paused(string src, int? atStepIndex = null)
    {
        var fields = new Dictionary<string, object>();
        // The pattern tests for a value and unwraps it in one step, so a null index leaves the key
        // out rather than storing null.
        if (atStepIndex is { } i) fields["atStepIndex"] = i;
        return Build(src, "automation.paused", fields);
    }

    public static AutomationEvent Resumed(string src)
        => Build(src, "automation.resumed", new Dictionary<string, object>());

    public static AutomationEvent Aborted(string src, string reason)
        => Build(src, "automation.aborted", new Dictionary<string, object>
        {
            ["reason"] = reason,
        });

    public static AutomationEvent Error(string src, int stepIndex, Exception ex)
        => Build(src, "automation.error", new Dictionary<string, object>
        {
            ["stepIndex"] = stepIndex,
            ["message"] = ex.Message,
            ["type"] = ex.GetType().Name,
        });

    /// <summary>
    /// Every helper goes through here, so the timestamp records when the message was built, not
    /// when it was published.
    /// </summary>
    private static AutomationEvent Build(string src, string type, Dictionary<string, object> fields)
        => new()
        {
            Type = type,
            Src = src,
            Timestamp = NowMicroseconds(),
            Fields = fields,
        };
}
