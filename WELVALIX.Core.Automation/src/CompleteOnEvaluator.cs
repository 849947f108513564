/*
 * Chooses the action of the first clause that applies, in list order, or returns null if none
 * does. A clause with a timeout matches once elapsed seconds reach it and never checks the event.
 * Otherwise the event must match exactly, and a null stop reason accepts any reason. For example,
 * with elapsed 10, a 30-second timeout clause is skipped and the next clause matching the event
 * wins.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.Core.Automation;

public static class CompleteOnEvaluator
{
    public static string? Evaluate(
        IReadOnlyList<CompleteOnClause> clauses,
        string eventType,
        string stopReason,
        double elapsedSeconds)
    {
        if (clauses is null) throw new ArgumentNullException(nameof(clauses));
        foreach (var c in clauses)
        {
            if (c is null) continue;

            if (c.Timeout is { } timeoutSec)
            {
                if (elapsedSeconds >= timeoutSec) return c.Then;
                continue;
            }

            if (c.Event is null) continue;
            if (!string.Equals(eventType, c.Event, StringComparison.Ordinal)) continue;

            if (c.StopReason is not null
                && !string.Equals(stopReason, c.StopReason, StringComparison.Ordinal))
                continue;

            return c.Then;
        }
        return null;
    }
}
