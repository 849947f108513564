/*
 * Holds one in-memory compact-layout flag behind a private constructor, so the shared Instance is
 * the only copy. Set raises Changed only on a real change. Reset forces the flag false without
 * raising Changed, so listeners that must follow a reset have to re-read Compact themselves.
 */
using System;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Process-wide compact-strip preference. Default OFF. When
    /// <see cref="Compact"/> is true, subscribed sections may show their
    /// controls in compact form.
    ///
    /// <para>
    /// <b>Reset contract:</b> <see cref="Reset"/> clears the flag to default
    /// (OFF) without firing <see cref="Changed"/>.
    /// </para>
    /// </summary>
    public sealed class WelvalixCompactStripStore
    {
        private bool _compact;
        private WelvalixCompactStripStore() { }

        public static WelvalixCompactStripStore Instance { get; } = new WelvalixCompactStripStore();

        /// <summary>True when the compact layout is selected. False (default)
        /// selects the full layout.</summary>
        public bool Compact => _compact;

        public event Action? Changed;

        public void Set(bool compact)
        {
            if (_compact == compact) return;
            _compact = compact;
            Changed?.Invoke();
        }

        /// <summary>Reset to the default (false). Does not fire
        /// <see cref="Changed"/>.</summary>
        public void Reset() { _compact = false; }
    }
}
