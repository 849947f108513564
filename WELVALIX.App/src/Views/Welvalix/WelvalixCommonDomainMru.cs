/*
 * Keeps an in-memory, most-recent-first list of domain UIDs for each instrument and merges it with
 * a caller's current domain list for display. Touch moves a UID to the head, and Current reads the
 * head. Recent keeps the stored order for UIDs still in the caller's list, appends the rest of
 * that list, and truncates the result to max. One lock guards the dictionary and every list inside
 * it.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Per-instrument MRU of the active analytical domain UID, so a domain
    /// dropdown can show recently used domains first.
    ///
    /// <para>
    /// Process-level singleton, per-instrument keyed. Non-persistent.
    /// </para>
    /// </summary>
    public sealed class WelvalixCommonDomainMru
    {
        public static WelvalixCommonDomainMru Instance { get; } = new();

        private readonly object _lock = new();
        /// <summary>
        /// A list is created on the first Touch for an instrument and is never trimmed, so it grows
        /// by one for each distinct UID touched.
        /// </summary>
        private readonly Dictionary<string, List<string>> _mruByInstrument = new();

        /// <summary>
        /// Push <paramref name="domainUid"/> to the front of <paramref name="instrumentId"/>'s
        /// MRU (de-duplicating: re-touching a UID moves it to the front rather than
        /// growing the list with duplicates). Empty UIDs are ignored.
        /// </summary>
        public void Touch(string instrumentId, string domainUid)
        {
            if (string.IsNullOrEmpty(domainUid)) return;
            lock (_lock)
            {
                if (!_mruByInstrument.TryGetValue(instrumentId, out var list))
                    _mruByInstrument[instrumentId] = list = new List<string>();
                // Remove followed by Insert at index 0 keeps each UID once: touching B on [A, B,
                // C] gives [B, A, C].
                list.Remove(domainUid);
                list.Insert(0, domainUid);
            }
        }

        /// <summary>
        /// Read the MRU for <paramref name="instrumentId"/> resolved against
        /// <paramref name="existing"/>: only entries whose UID is still present in
        /// the supplied domain list are kept, preserving MRU order, followed by the
        /// remaining entries of <paramref name="existing"/> in their order.
        /// Returns at most <paramref name="max"/> UIDs.
        /// </summary>
        public IReadOnlyList<string> Recent(string instrumentId, IReadOnlyList<string> existing, int max = 5)
        {
            // Example: with stored [C, X, A], existing [A, B, C] and max 2, X is dropped as
            // absent, giving [C, A]. B is then appended to make [C, A, B], and the result is cut
            // to [C, A].
            var pool = new HashSet<string>(existing, StringComparer.Ordinal);
            var result = new List<string>();
            lock (_lock)
            {
                if (_mruByInstrument.TryGetValue(instrumentId, out var list))
                {
                    foreach (var uid in list)
                    {
                        if (pool.Contains(uid) && !result.Contains(uid))
                            result.Add(uid);
                    }
                }
            }
            // Top up with the caller's order so the dropdown never goes empty.
            foreach (var uid in existing)
                if (!result.Contains(uid)) result.Add(uid);
            if (result.Count <= max) return result;
            return result.GetRange(0, max);
        }

        /// <summary>Head of <paramref name="instrumentId"/>'s MRU (or null if absent).</summary>
        public string? Current(string instrumentId)
        {
            lock (_lock)
            {
                return _mruByInstrument.TryGetValue(instrumentId, out var list) && list.Count > 0
                    ? list[0] : null;
            }
        }

        /// <summary>
        /// Drops every instrument's list at once. Afterwards Current returns null and Recent falls
        /// back to the caller's own order.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                _mruByInstrument.Clear();
            }
        }
    }
}
