/*
 * Holds one in-memory on/off flag for the comet bar, shared through a single instance and starting
 * false. Set raises Changed only when the value really changes, and Toggle goes through Set, so
 * every Toggle raises it.
 */
using System;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Process-wide comet-bar preference. Default OFF. A process-level singleton
    /// with a <c>Changed</c> event; non-persistent.
    /// </summary>
    public sealed class WelvalixCometPrefStore
    {
        public static WelvalixCometPrefStore Instance { get; } = new();

        private bool _enabled;

        /// <summary>True when the live comet bar is visible (default false).</summary>
        public bool Enabled => _enabled;

        /// <summary>Fires when the flag changes (only on an actual change).</summary>
        public event Action? Changed;

        public void Set(bool on)
        {
            if (_enabled == on) return;
            _enabled = on;
            Changed?.Invoke();
        }

        public void Toggle() => Set(!_enabled);
    }
}
