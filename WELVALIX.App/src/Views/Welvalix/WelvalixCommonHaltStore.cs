/*
 * Records in memory, behind one lock, the PIN UID each instrument was halted under. Listeners are
 * notified with the instrument id whenever SetHalted runs. A missing key means not halted, so
 * clearing removes the entry instead of storing null, and HaltedPin reports null for that case.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Per-instrument store of the PIN UID under which an instrument was halted.
    /// Mutation controls subscribe to <see cref="Changed"/> and re-evaluate
    /// <see cref="HaltedPin"/> for their own instrument.
    /// </summary>
    public sealed class WelvalixCommonHaltStore
    {
        public static WelvalixCommonHaltStore Instance { get; } = new();

        private readonly object _lock = new();
        private readonly Dictionary<string, string?> _haltPinByInstrument = new();

        /// <summary>
        /// Fires on every <see cref="SetHalted"/> call (set or clear). Marshal to the
        /// Avalonia UI thread inside the subscriber.
        /// </summary>
        public event Action<string>? Changed;

        /// <summary>
        /// Set or clear the Halt flag for <paramref name="instrumentId"/>. A non-empty
        /// <paramref name="pinUid"/> marks the instrument halted under that PIN; a
        /// null / empty <paramref name="pinUid"/> clears the flag. Fires
        /// <see cref="Changed"/> with the instrument id so subscribers can short-circuit
        /// when the change is not theirs.
        /// </summary>
        public void SetHalted(string instrumentId, string? pinUid)
        {
            lock (_lock)
            {
                if (string.IsNullOrEmpty(pinUid))
                    _haltPinByInstrument.Remove(instrumentId);
                else
                    _haltPinByInstrument[instrumentId] = pinUid;
            }
            // Raised after the lock is released, so listener code does not hold up other threads
            // waiting on the store. It fires even when the stored value did not change, for
            // example when clearing an instrument that was not halted.
            Changed?.Invoke(instrumentId);
        }

        /// <summary>The PIN UID under which <paramref name="instrumentId"/> was halted,
        /// or null when the instrument is not halted.</summary>
        public string? HaltedPin(string instrumentId)
        {
            lock (_lock)
                return _haltPinByInstrument.TryGetValue(instrumentId, out var pin) ? pin : null;
        }

        /// <summary>
        /// Empties every entry without raising Changed, so listeners keep showing their last state
        /// until the next SetHalted call.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _haltPinByInstrument.Clear();
            }
        }
    }
}
