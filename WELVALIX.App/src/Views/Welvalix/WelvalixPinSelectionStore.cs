/*
 * Keeps the selected plan pin uid for each instrument under a lock, so Get and Set may be called
 * from any thread. Set raises Changed with the instrument id only after the lock is released. Keys
 * use the default case-sensitive comparer.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Per-instrument "currently selected plan pin" signal. Mirrors the shape of
    /// <see cref="WelvalixComponentSelectionStore"/>: the active instrument's PCB-tab
    /// session sets/clears it as the user clicks plan pins; listeners subscribe
    /// and dim/highlight accordingly.
    /// </summary>
    public sealed class WelvalixPinSelectionStore
    {
        public static WelvalixPinSelectionStore Instance { get; } = new();

        readonly object _lock = new();
        readonly Dictionary<string, string> _byId = new();

        public event Action<string> Changed;

        public string Get(string instrumentId)
        {
            lock (_lock) return _byId.TryGetValue(instrumentId, out var v) ? v : null;
        }

        public void Set(string instrumentId, string pinUid)
        {
            lock (_lock)
            {
                _byId[instrumentId] = pinUid;
            }
            Changed?.Invoke(instrumentId);
        }

        /// <summary>
        /// Clear empties every instrument's selection without raising Changed.
        /// </summary>
        public void Clear()
        {
            lock (_lock) _byId.Clear();
        }
    }
}
