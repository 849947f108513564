/*
 * Tracks, per instrument, whether frequency-domain Auto-Freeze sampling is allowed. Entries are
 * kept under a lock, and an instrument with no entry counts as engaged. Set raises Changed only
 * when the stored value really changes.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Per-instrument gating for the frequency-based Auto-Freeze criteria. A frequency-domain check
/// is meaningless while a multi-sub-sweep sweep is mid-walk, because its frequency span is only a
/// fraction of the full sweep, so frequency signatures must not be sampled until the sweep
/// completes. Time-domain Auto-Freeze is not gated here.
/// </summary>
public sealed class WelvalixAutoFreqEngagedStore
{
    public static WelvalixAutoFreqEngagedStore Instance { get; } = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, bool> _byId = new();

    private WelvalixAutoFreqEngagedStore() { }

    public event Action<string>? Changed;

    /// <summary>True when frequency-domain signatures may be sampled (the common case). Absent = engaged.</summary>
    public bool Get(string instrumentId)
    {
        // Missing means engaged: after Set(id, false) Get returns false, and after Clear it
        // returns true again.
        lock (_lock) { return !_byId.TryGetValue(instrumentId, out var engaged) || engaged; }
    }

    public void Set(string instrumentId, bool engaged)
    {
        lock (_lock)
        {
            // Setting the same value again does nothing and raises no event. The first Set(id,
            // true) on an absent entry still stores it and raises Changed, even though Get already
            // returned true.
            if (_byId.TryGetValue(instrumentId, out var cur) && cur == engaged) return;
            _byId[instrumentId] = engaged;
        }
        Changed?.Invoke(instrumentId);
    }

    /// <summary>
    /// Clear raises no Changed event, even though entries that were disengaged become engaged.
    /// </summary>
    public void Clear()
    {
        lock (_lock) { _byId.Clear(); }
    }
}
