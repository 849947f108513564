/*
 * Keeps one plan and its source path per instrument id in a locked dictionary. Set stores or
 * removes an entry and raises Changed with the id, and Get reads it back. Unknown ids read as a
 * null plan with an empty path.
 */
using System;
using System.Collections.Generic;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>The master test plan — one per open device, keyed by instrument id.
    /// Never cleared on screen close — the plan is the run context, not a view.</summary>
    public sealed class WelvalixMasterPlanStore
    {
        public static WelvalixMasterPlanStore Instance { get; } = new();

        /// <summary>Fires whenever a device's stored plan is set or cleared.</summary>
        public event Action<string>? Changed;

        /// <summary>The master plan (and its source path) this one instrument is
        /// running the test off — a null plan on a never-started instrument.</summary>
        public (WelvalixPlanFile? Plan, string Path) Get(string instrumentId)
        {
            lock (_lock) return _byId.TryGetValue(instrumentId, out var e) ? (e.Plan, e.Path) : (null, "");
        }

        /// <summary>A null plan clears it (a session's teardown).</summary>
        public void Set(string instrumentId, WelvalixPlanFile? plan, string? sourcePath)
        {
            lock (_lock)
            {
                // A null plan removes the entry even when none existed, and Changed still fires; a
                // stored entry always has a non-null path, because a null source path is kept as
                // empty.
                if (plan == null) _byId.Remove(instrumentId);
                else
                {
                    // the master's prior results never live with it
                    WelvalixMasterPlanResults.Strip(plan);
                    _byId[instrumentId] = (plan, sourcePath ?? "");
                }
            }
            Changed?.Invoke(instrumentId);
        }

        /// <summary>
        /// Empties every entry without raising Changed.
        /// </summary>
        public void Clear()
        {
            lock (_lock) _byId.Clear();
        }

        private readonly object _lock = new();
        private readonly Dictionary<string, (WelvalixPlanFile Plan, string Path)> _byId = new();
    }
}
