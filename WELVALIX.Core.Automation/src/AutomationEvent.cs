/*
 * Immutable bus message with a type string, source, capture time in Unix microseconds and a
 * read-only field map that defaults to empty.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.Core.Automation;

public sealed record AutomationEvent
{
    public string Type { get; init; } = "";
    public string Src { get; init; } = "";

    /// <summary>
    /// Capture time as 64-bit signed microseconds since <see cref="DateTimeOffset.UnixEpoch"/>.
    /// </summary>
    public long Timestamp { get; init; }

    public IReadOnlyDictionary<string, object> Fields { get; init; }
        = new Dictionary<string, object>();
}
