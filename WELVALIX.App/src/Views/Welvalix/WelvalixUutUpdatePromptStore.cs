/*
 * Remembers, for the life of the process, which UUT paths have their automatic update prompt
 * suppressed. Paths compare ignoring case, null or empty paths are ignored and never report
 * suppressed, and Rearm lifts one suppression.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixUutUpdatePromptStore
{
    public static WelvalixUutUpdatePromptStore Instance { get; } = new();

    private readonly HashSet<string> _suppressed = new(StringComparer.OrdinalIgnoreCase);

    private WelvalixUutUpdatePromptStore()
    {
    }

    public void SuppressAutoPrompt(string uutPath)
    {
        if (!string.IsNullOrEmpty(uutPath))
            _suppressed.Add(uutPath);
    }

    public bool IsAutoPromptSuppressed(string uutPath) =>
        !string.IsNullOrEmpty(uutPath) && _suppressed.Contains(uutPath);

    public void Rearm(string uutPath)
    {
        if (!string.IsNullOrEmpty(uutPath))
            _suppressed.Remove(uutPath);
    }

    public void Clear() => _suppressed.Clear();
}
