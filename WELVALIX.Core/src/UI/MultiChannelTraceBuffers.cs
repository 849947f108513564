/*
 * Keeps one StreamingTraceBuffer per named channel and routes adds and reads to it by name.
 * Initialize must run first to create the buffers; until then every Add is dropped and every read
 * returns empty arrays. Calling Initialize again discards all earlier buffers and their data.
 * ClearAll, by contrast, keeps the channel set and only clears the buffers' contents.
 */
using System.Collections.Generic;
using System.Linq;

namespace WELVALIX.Core.UI;

/// <summary>
/// Per-channel <see cref="StreamingTraceBuffer"/> store for multi-channel
/// instruments. The buffer keys are the channel names supplied to
/// <see cref="Initialize"/> (e.g. <c>["Ch1", "Ch2", …]</c>).
/// </summary>
public sealed class MultiChannelTraceBuffers
{
    private readonly Dictionary<string, StreamingTraceBuffer> _buffers =
        new Dictionary<string, StreamingTraceBuffer>();

    /// <summary>
    /// Holds the names in the order given to Initialize, including any duplicates, while the
    /// dictionary keeps one buffer per distinct name.
    /// </summary>
    private string[] _channels = System.Array.Empty<string>();

    /// <summary>Channel names registered via <see cref="Initialize"/>.</summary>
    public IReadOnlyList<string> Channels => _channels;

    /// <summary>
    /// Replace the channel list with the supplied names and pre-allocate
    /// one <see cref="StreamingTraceBuffer"/> per entry.
    /// </summary>
    /// <param name="channelNames">Channel names (e.g. <c>["Ch1","Ch2"]</c>).</param>
    /// <param name="capacity">Per-buffer wrap capacity — forwarded to <c>new StreamingTraceBuffer(capacity)</c>.</param>
    public void Initialize(IEnumerable<string> channelNames, int capacity)
    {
        _buffers.Clear();
        // The names are copied into an array, so later changes to the caller's sequence do not
        // alter Channels.
        _channels = channelNames.ToArray();
        foreach (var c in _channels)
        {
            _buffers[c] = new StreamingTraceBuffer(capacity);
        }
    }

    /// <summary>
    /// Append a (time, value) pair to the named channel's buffer.
    /// Silent no-op when the channel was never registered.
    /// </summary>
    public void Add(string channel, double time, double value)
    {
        // Lookup uses the dictionary's default case-sensitive ordinal comparison, so "ch1" does
        // not reach a buffer registered as "Ch1".
        if (_buffers.TryGetValue(channel, out var buf))
        {
            buf.Add(time, value);
        }
    }

    /// <summary>
    /// Fetch the full history of the named channel's buffer. Returns
    /// empty arrays when the channel is unknown.
    /// </summary>
    public (double[] t, double[] v) GetAll(string channel)
    {
        if (!_buffers.TryGetValue(channel, out var buf))
        {
            return (System.Array.Empty<double>(), System.Array.Empty<double>());
        }
        return buf.GetAll();
    }

    /// <summary>
    /// Range-sliced counterpart of <see cref="GetAll"/> — same
    /// empty-on-unknown contract.
    /// </summary>
    public (double[] t, double[] v) GetWindow(string channel, double start, double end)
    {
        if (!_buffers.TryGetValue(channel, out var buf))
        {
            return (System.Array.Empty<double>(), System.Array.Empty<double>());
        }
        return buf.GetWindow(start, end);
    }

    /// <summary>
    /// Clear every per-channel buffer in place.
    /// </summary>
    public void ClearAll()
    {
        foreach (var buf in _buffers.Values)
        {
            buf.Clear();
        }
    }
}
