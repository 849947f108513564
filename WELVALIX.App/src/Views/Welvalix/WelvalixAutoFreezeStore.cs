/*
 * Keeps per-instrument Auto Freeze on/off flags under a lock. A toggle request is only relayed to
 * a subscriber, which decides the new value and calls SetActive. SetActive stores the value and
 * raises Changed for that instrument.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// In-process app-chrome state for the front-panel Auto Freeze toggle, keyed by instrument.
    ///
    /// <para>The toggle button posts <see cref="ToggleRequested"/>; a subscriber performs the flip
    /// through <see cref="SetActive"/>, which raises <see cref="Changed"/>.</para>
    /// </summary>
    public sealed class WelvalixAutoFreezeStore
    {
        public static WelvalixAutoFreezeStore Instance { get; } = new();

        /// <summary>The button posts this; a subscriber performs the flip.</summary>
        public event Action<string>? ToggleRequested;
        /// <summary>
        /// With no subscriber the request is lost; this method never changes state itself.
        /// </summary>
        public void RequestToggle(string instrumentId) => ToggleRequested?.Invoke(instrumentId);

        private readonly object _lock = new();
        private readonly Dictionary<string, bool> _active = new();

        public event Action<string>? Changed;

        /// <summary>True while Auto Freeze is active for the given instrument.</summary>
        public bool IsActive(string instrumentId)
        {
            // An instrument that was never set counts as inactive.
            lock (_lock) { return _active.TryGetValue(instrumentId, out var a) && a; }
        }

        /// <summary>Set the Auto Freeze state for an instrument and fire <see cref="Changed"/>.</summary>
        public void SetActive(string instrumentId, bool active)
        {
            // Changed is raised outside the lock on every call, even when the value stays the
            // same.
            lock (_lock) { _active[instrumentId] = active; }
            Changed?.Invoke(instrumentId);
        }

        /// <summary>Clear all Auto Freeze state.</summary>
        public void Clear()
        {
            // Clear raises no Changed event, so pills keep their last shown state until the next
            // change.
            lock (_lock) { _active.Clear(); }
        }
    }
}
