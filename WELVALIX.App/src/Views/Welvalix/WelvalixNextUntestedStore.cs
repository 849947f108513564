/*
 * Keeps per-instrument Next:Untested on/off flags under a lock. Set stores the value and raises
 * Changed for that instrument. The global default is read and written by the PCB image pill, so
 * this store itself is in-memory only.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// In-process state of the Auto walk's Next:Untested toggle, keyed by instrument: ON skips
    /// already-tested pins, OFF steps to the next pin in sequence.
    /// </summary>
    public sealed class WelvalixNextUntestedStore
    {
        public static WelvalixNextUntestedStore Instance { get; } = new();

        private readonly object _lock = new();
        private readonly Dictionary<string, bool> _on = new();

        public event Action<string>? Changed;

        /// <summary>True while Next:Untested is on for the given instrument (never set = off).</summary>
        public bool Get(string instrumentId)
        {
            lock (_lock) { return _on.TryGetValue(instrumentId, out var on) && on; }
        }

        /// <summary>Set Next:Untested for an instrument and fire <see cref="Changed"/>.</summary>
        public void Set(string instrumentId, bool on)
        {
            lock (_lock) { _on[instrumentId] = on; }
            Changed?.Invoke(instrumentId);
        }
    }
}
