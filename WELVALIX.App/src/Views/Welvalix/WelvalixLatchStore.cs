/*
 * Tracks a latch stage per instrument id in a locked dictionary and passes on two kinds of notice.
 * Toggle requests change nothing here and are left to each device's handler. Stage changes are
 * raised after SetStage writes the new value. Ids never set read as Unlatched.
 */
using System;
using System.Collections.Generic;
using WELVALIX.Instrument.Reference;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>Whether measurement is latched (drawn once, signal data kept), per
    /// open device — keyed by InstrumentId. The Stat pill and function key
    /// request a toggle, and each open device answers it against its own need.
    /// No device reference is stored — the device is re-resolved from
    /// InstrumentId when a command runs.</summary>
    public sealed class WelvalixLatchStore
    {
        public static WelvalixLatchStore Instance { get; } = new();

        /// <summary>The one "toggle latch" request: the Stat latch pills and the
        /// function key raise it; each open device that has something to latch
        /// handles it, and a device with nothing to latch simply ignores it.</summary>
        public event Action<string>? ToggleRequested;

        public void RequestToggle(string instrumentId) => ToggleRequested?.Invoke(instrumentId);

        /// <summary>Raised when a device's stage changes: Unlatched (live), WaitingGolden
        /// (armed for the golden), or Tracking (golden held, signal controls locked).</summary>
        public event Action<string>? StageChanged;

        public WelvalixLatchStage GetStage(string instrumentId)
        {
            // The lock keeps reads and writes from different threads apart; an unknown id falls
            // back to Unlatched, so IsLatched and IsLocked are both false for it.
            lock (_lock)
                return _stage.TryGetValue(instrumentId, out var s) ? s : WelvalixLatchStage.Unlatched;
        }

        public void SetStage(string instrumentId, WelvalixLatchStage stage)
        {
            lock (_lock) _stage[instrumentId] = stage;
            // The event is raised after the lock is released, so handlers can read the stage back;
            // it fires even when the stage was already the same.
            StageChanged?.Invoke(instrumentId);
        }

        /// <summary>True when a view'd be holding the capture (WaitingGolden or Tracking).</summary>
        public bool IsLatched(string instrumentId) => GetStage(instrumentId) != WelvalixLatchStage.Unlatched;
        public bool IsLocked(string instrumentId) => GetStage(instrumentId) is WelvalixLatchStage.Tracking;

        /// <summary>
        /// Drops every stage so all ids read as Unlatched again, but raises no StageChanged, so
        /// listeners are not told.
        /// </summary>
        public void Clear()
        {
            lock (_lock) _stage.Clear();
        }

        private readonly object _lock = new();
        private readonly Dictionary<string, WelvalixLatchStage> _stage = new();
    }
}
