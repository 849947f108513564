/*
 * Maps instrument ids to the selected component uid in one process-wide instance, with a lock
 * guarding the map and an event announcing each set.
 */
namespace WELVALIX.App.Views.Welvalix;

using System;
using System.Collections.Generic;

/// <summary>
/// Process-wide currently-selected component uid, keyed by instrument id.
/// <see cref="Changed"/> fires with the instrument id after each set.
/// </summary>
public sealed class WelvalixComponentSelectionStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, string?> _byId = new();

    public static WelvalixComponentSelectionStore Instance { get; } = new();

    public event Action<string>? Changed;

    public string? Get(string instrumentId)
    {
        lock (_lock)
        {
            // An unknown id and an id set to null both read as null.
            return _byId.TryGetValue(instrumentId, out var uid) ? uid : null;
        }
    }

    public void Set(string instrumentId, string? componentUid)
    {
        lock (_lock)
        {
            _byId[instrumentId] = componentUid;
        }

        // Raised outside the lock, and raised even when the uid did not change.
        Changed?.Invoke(instrumentId);
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Clearing raises no Changed event.
            _byId.Clear();
        }
    }
}
