/*
 * Turns a stream of per-channel range indexes into chart marker records, emitting one only when a
 * channel's index differs from the one it last reported. The tracker keeps the latest index per
 * channel in a dictionary. Record reads and updates that dictionary, and Clear empties it so every
 * channel seeds again silently.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.Core.UI;

/// <summary>
/// One range-index transition stamped on a chart x-axis timestamp.
/// </summary>
/// <param name="X">X-axis position the marker pins to — the X of the
/// sample that carried the new range.
/// </param>
/// <param name="Channel">
/// Which curve the range applies to.
/// </param>
/// <param name="NewRangeIndex">
/// Range index after the change. The tracker itself is range-agnostic.
/// </param>
public readonly record struct RangeChangeMarkerInfo(
    double X,
    string Channel,
    int NewRangeIndex);

/// <summary>
/// Per-channel detector for chart range-change markers. Tracks the last
/// range index for each channel across samples; returns a
/// <see cref="RangeChangeMarkerInfo"/> when the current sample's
/// range index differs from the tracked value.
/// </summary>
/// <remarks>
/// <para>
/// <b>Seed-on-first-sample:</b> the first time a channel is observed we
/// record the index but DO NOT fire a "change", so a fresh connect does
/// not draw a phantom marker.
/// </para>
/// <para>
/// <b>Clear() reset:</b> drops the per-channel cache so the next sample
/// for each channel seeds silently.
/// </para>
/// </remarks>
public sealed class RangeChangeTracker
{
    /// <summary>
    /// Ordinal comparison makes channel keys case-sensitive, so "Ch1" and "ch1" are tracked
    /// separately.
    /// </summary>
    private readonly Dictionary<string, int> _lastByChannel = new(StringComparer.Ordinal);

    /// <summary>
    /// Record a sample for <paramref name="channel"/>. Returns the marker
    /// descriptor when the range differs from the per-channel cache;
    /// null otherwise (first sample, or no-change). When non-null, the
    /// caller is expected to add a marker stamped at <paramref name="x"/>.
    /// </summary>
    public RangeChangeMarkerInfo? Record(string channel, int rangeIndex, double x)
    {
        var hadPrevious = _lastByChannel.TryGetValue(channel, out var lastIndex);
        // The cache is updated before the checks, so it holds the latest index even when no marker
        // is returned. For indexes 2, 2, 3, 3, 2 on one channel, the calls return null, null, a
        // marker for 3, null and a marker for 2.
        _lastByChannel[channel] = rangeIndex;

        if (!hadPrevious) return null;          // first sample → seed silently
        if (lastIndex == rangeIndex) return null; // no change → no marker

        return new RangeChangeMarkerInfo(x, channel, rangeIndex);
    }

    /// <summary>
    /// Drop the per-channel cache so the next sample for each channel
    /// seeds silently.
    /// </summary>
    public void Clear() => _lastByChannel.Clear();
}
