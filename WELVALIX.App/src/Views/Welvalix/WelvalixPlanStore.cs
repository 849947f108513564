/*
 * Keeps, per instrument id, the plan file currently loaded and the path it came from. A lock
 * guards the map so any thread can read or write it. Set updates or removes the entry and then
 * raises Changed with the id. Listeners filter on that id and call Get to pull the new state.
 */
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Per-shell store of the open .ept + its on-disk path, kept per test. Listeners
/// subscribe to <see cref="Changed"/> and re-read the plan for their instrument.
/// </summary>
public sealed class WelvalixPlanStore
{
    public static WelvalixPlanStore Instance { get; } = new WelvalixPlanStore();

    private readonly object _lock = new object();

    // Per-test loaded plan: instrumentId → (plan, source path).
    private readonly System.Collections.Generic.Dictionary<string, (WelvalixPlanFile? Plan, string Path)> _byId
        = new System.Collections.Generic.Dictionary<string, (WelvalixPlanFile? Plan, string Path)>();

    /// <summary>Fires when a test's loaded plan is set or cleared (carries the instrumentId).</summary>
    public event Action<string>? Changed;

    /// <summary>The plan loaded for a test + its path; (null plan, "" path) when none loaded.</summary>
    public (WelvalixPlanFile? Plan, string Path) Get(string instrumentId)
    {
        lock (_lock)
        {
            // Missing ids read as (null, ""), so callers never see a null path.
            return _byId.TryGetValue(instrumentId, out var v) ? (v.Plan, v.Path) : (null, "");
        }
    }

    /// <summary>
    /// Sets the loaded plan + path for <paramref name="instrumentId"/>. Pass (null,
    /// "") or (null, null) to clear that test's binding. Fires <see cref="Changed"/>
    /// on every call, even when unchanged.
    /// </summary>
    public void Set(string instrumentId, WelvalixPlanFile? plan, string? sourcePath)
    {
        lock (_lock)
        {
            // Only a null plan together with an empty path removes the entry. A null plan with a
            // non-empty path still keeps an entry, and a plan with a null path stores "" as its
            // path.
            if (plan is null && string.IsNullOrEmpty(sourcePath))
            {
                _byId.Remove(instrumentId);
            }
            else
            {
                _byId[instrumentId] = (plan, sourcePath ?? "");
            }
        }
        // Raised after the lock is released, so handlers never run while _lock is held.
        Changed?.Invoke(instrumentId);
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Unlike Set, this raises no Changed, so listeners keep showing old values until their
            // next render.
            _byId.Clear();
        }
    }
}
