/*
 * Keeps one workspace mode per instrument id under a lock and reports Test for ids never set. Set
 * raises Changed with the id after releasing the lock, even when the mode is unchanged; Clear
 * raises nothing.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixWorkspaceModeStore
{
    public static WelvalixWorkspaceModeStore Instance { get; } = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, WelvalixWorkspaceMode> _byId = new();

    public event Action<string>? Changed;

    public WelvalixWorkspaceMode Get(string instrumentId)
    {
        lock (_lock)
            return _byId.TryGetValue(instrumentId, out var m) ? m : WelvalixWorkspaceMode.Test;
    }

    public void Set(string instrumentId, WelvalixWorkspaceMode mode)
    {
        lock (_lock)
            _byId[instrumentId] = mode;

        Changed?.Invoke(instrumentId);
    }

    public void Clear()
    {
        lock (_lock)
            _byId.Clear();
    }
}
