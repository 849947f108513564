/*
 * Holds at most one UUT document per instrument id, with the path it came from, behind a lock.
 * Changed is raised with the id after every Set, outside the lock. KindFor ranks a registered UUT
 * above a plan held in WelvalixPlanStore.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixUutStore
{
    public static WelvalixUutStore Instance { get; } = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, (WELVALIX.Instrument.TestPlan.WelvalixUutFile? Uut, string Path)> _byId = new();

    public event Action<string>? Changed;

    public (WELVALIX.Instrument.TestPlan.WelvalixUutFile? Uut, string Path) Get(string instrumentId)
    {
        // An unknown id yields a null UUT with an empty path, so callers test the UUT, not the
        // path.
        lock (_lock)
            return _byId.TryGetValue(instrumentId, out var v) ? (v.Uut, v.Path) : (null, "");
    }

    public void Set(string instrumentId, WELVALIX.Instrument.TestPlan.WelvalixUutFile? uut, string uutPath)
    {
        // A UUT needs a path because WelvalixDocumentSaver compares and writes back to it; passing null
        // to unregister needs no path.
        if (uut is not null && string.IsNullOrEmpty(uutPath))
            throw new InvalidOperationException("WelvalixUutStore: a UUT must be registered with its document path");

        lock (_lock)
        {
            // Null removes the entry, so Get and KindFor then fall back as if it had never been
            // set.
            if (uut is null)
                _byId.Remove(instrumentId);
            else
                _byId[instrumentId] = (uut, uutPath);
        }

        // Raised even when a removal found nothing, and on the caller's thread, so UI subscribers
        // must post to the dispatcher themselves.
        Changed?.Invoke(instrumentId);
    }

    public WelvalixDocumentKind KindFor(string instrumentId)
    {
        lock (_lock)
        {
            // Only the dictionary check is under the lock; the plan store is queried after it is
            // released.
            if (_byId.ContainsKey(instrumentId))
                return WelvalixDocumentKind.Uut;
        }
        if (WelvalixPlanStore.Instance.Get(instrumentId).Plan is not null)
            return WelvalixDocumentKind.Plan;
        return WelvalixDocumentKind.None;
    }

    public void Clear()
    {
        // Clear raises no Changed event, so subscribers keep showing what they last read.
        lock (_lock)
            _byId.Clear();
    }
}
