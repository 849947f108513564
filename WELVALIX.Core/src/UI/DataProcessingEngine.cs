/*
 * Keeps running statistics for a fixed set of named channels and publishes them as flat
 * "{channel}_{stat}" values. Channels are created once from the constructor's name list, and every
 * per-channel call looks the name up and silently ignores names it doesn't know. Feed updates the
 * live value, the rolling average, the extremes and the sums behind mean and RMS, while
 * ResetSource and ResetAll clear parts of that state. GetStats reads everything into a fresh
 * MeasurementStats snapshot, and GetAvailableSources lists the same keys in the same per-channel
 * order.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Stats computation engine for Data Processing module instances.
/// Receives raw measurement feeds, maintains per-channel state,
/// and exposes the stat sets (Live, Averaged, Max+, Max-, Mean, RMS, P-P)
/// as named variables for Sync binding from other modules.
/// </summary>
public sealed class DataProcessingEngine
{
    /// <summary>
    /// Keyed by the exact channel name using the default case-sensitive comparer; the set of keys
    /// is fixed after construction.
    /// </summary>
    private readonly Dictionary<string, ChannelState> _channels = new();
    /// <summary>
    /// One depth shared by every channel; SetAveragingDepth keeps it within 1..64.
    /// </summary>
    private int _averagingDepth = 1;
    /// <summary>
    /// Counts only feeds for known channels, and ResetAll does not clear it.
    /// </summary>
    private long _totalFeedCount;

    // ── Public ───────────────────────────────────────────────────────

    public long TotalFeedCount => _totalFeedCount;

    public DataProcessingEngine(string[] channelNames)
    {
        // A repeated name replaces the earlier entry with a fresh state, so duplicates collapse to
        // one channel.
        foreach (var c in channelNames)
            _channels[c] = new ChannelState(c);
    }

    /// <summary>Feed a raw value for a channel.</summary>
    public void Feed(string channel, double value)
    {
        // Unknown channels are dropped before anything is counted, so TotalFeedCount reflects only
        // accepted samples.
        if (!_channels.TryGetValue(channel, out var state)) return;
        state.Feed(value, _averagingDepth);
        _totalFeedCount++;
    }

    /// <summary>Set the raw ADC value for a channel.</summary>
    public void SetRawAdc(string channel, int rawAdc)
    {
        if (!_channels.TryGetValue(channel, out var state)) return;
        state.RawAdc = rawAdc;
    }

    /// <summary>Set the averaging depth (1-64).</summary>
    public void SetAveragingDepth(int depth)
    {
        // For example, 0 becomes 1 and 100 becomes 64. The new depth is pushed to every channel's
        // average right away rather than waiting for that channel's next feed.
        _averagingDepth = Math.Clamp(depth, 1, 64);
        foreach (var s in _channels.Values) s.Average.Depth = _averagingDepth;
    }

    /// <summary>Clear the averaging buffer for a channel.</summary>
    public void ResetAveraging(string channel)
    {
        if (_channels.TryGetValue(channel, out var s)) s.Average.Reset();
    }

    /// <summary>Set null offset for a channel.</summary>
    public void SetNullOffset(string channel, double offset)
    {
        if (_channels.TryGetValue(channel, out var s)) s.NullOffset = offset;
    }

    /// <summary>Set measurement resistance for a channel.</summary>
    public void SetResistance(string channel, double resistance)
    {
        if (_channels.TryGetValue(channel, out var s)) s.Resistance = resistance;
    }

    /// <summary>Reset a single stat channel by ResetKey (e.g., "ch1_max_positive").</summary>
    public void ResetSource(string key)
    {
        foreach (var (ch, state) in _channels)
        {
            // Matching on the channel name plus an underscore keeps "ch10_mean" from being taken
            // as channel "ch1". The first matching channel wins and the loop stops.
            if (key.StartsWith(ch + "_"))
            {
                // Everything after the channel and its underscore is the stat, e.g.
                // "ch1_max_positive" gives "max_positive". A stat with no case in
                // ChannelState.Reset, such as "live", changes nothing, and a key that matches no
                // channel is ignored.
                var stat = key[(ch.Length + 1)..];
                state.Reset(stat);
                return;
            }
        }
    }

    /// <summary>Reset all stats on all channels.</summary>
    public void ResetAll()
    {
        // Clears the extremes and the mean/RMS sums on every channel. The live value, rolling
        // average, resistance, null offset, raw ADC and TotalFeedCount keep their values.
        foreach (var s in _channels.Values) s.ResetAll();
    }

    /// <summary>Compute a stats snapshot for all channels.</summary>
    public MeasurementStats GetStats()
    {
        var vals = new Dictionary<string, double>();
        var resettable = new Dictionary<string, bool>();

        foreach (var (name, s) in _channels)
        {
            vals[$"{name}_live"] = s.Live;
            vals[$"{name}_averaged"] = s.Average.Average;
            vals[$"{name}_max_positive"] = s.MaxPositive;
            vals[$"{name}_max_negative"] = s.MaxNegative;
            // Mean and RMS are worked out from the running sums at snapshot time. Both read 0
            // while no samples have been counted, which avoids a division by zero.
            vals[$"{name}_mean"] = s.SampleCount > 0 ? s.SumForMean / s.SampleCount : 0;
            vals[$"{name}_rms"] = s.SampleCount > 0 ? Math.Sqrt(s.SumSquaresForRms / s.SampleCount) : 0;
            // Peak-to-peak is derived here rather than stored; for example, extremes of 2.5 and
            // -1.5 give 4.0.
            vals[$"{name}_peak_to_peak"] = s.MaxPositive - s.MaxNegative;
            vals[$"{name}_resistance"] = s.Resistance;
            vals[$"{name}_null_offset"] = s.NullOffset;
            vals[$"{name}_adc_raw"] = s.RawAdc;

            // These flags mirror ChannelState.Reset: only the extremes and the sum-based stats can
            // be cleared one by one.
            resettable[$"{name}_live"] = false;
            resettable[$"{name}_averaged"] = false;
            resettable[$"{name}_max_positive"] = true;
            resettable[$"{name}_max_negative"] = true;
            resettable[$"{name}_mean"] = true;
            resettable[$"{name}_rms"] = true;
            resettable[$"{name}_peak_to_peak"] = true;
            resettable[$"{name}_resistance"] = false;
            resettable[$"{name}_null_offset"] = false;
            resettable[$"{name}_adc_raw"] = false;
        }

        return new MeasurementStats(vals, resettable);
    }

    /// <summary>
    /// Generate the complete variable set for the Sync dropdown:
    /// "{channel}_{stat}" for every channel.
    /// </summary>
    public List<string> GetAvailableSources()
    {
        // Must list the same ten suffixes as GetStats, so that every offered source has a value in
        // the snapshot.
        var v = new List<string>();
        foreach (var ch in _channels.Keys)
        {
            v.Add($"{ch}_live");
            v.Add($"{ch}_averaged");
            v.Add($"{ch}_max_positive");
            v.Add($"{ch}_max_negative");
            v.Add($"{ch}_mean");
            v.Add($"{ch}_rms");
            v.Add($"{ch}_peak_to_peak");
            v.Add($"{ch}_resistance");
            v.Add($"{ch}_null_offset");
            v.Add($"{ch}_adc_raw");
        }
        return v;
    }

    // ── Internal ─────────────────────────────────────────────────────

    private sealed class ChannelState
    {
        public string Name { get; }
        public double Live { get; private set; }
        public RollingAverage Average { get; } = new(64, 1);
        /// <summary>
        /// Both extremes start at the opposite end of the double range, so the first fed value
        /// replaces MaxPositive and MaxNegative alike.
        /// </summary>
        public double MaxPositive { get; private set; } = double.MinValue;
        public double MaxNegative { get; private set; } = double.MaxValue;
        public double SumForMean { get; private set; }
        public double SumSquaresForRms { get; private set; }
        /// <summary>
        /// Shared by mean and RMS; each is its own sum divided by this one count.
        /// </summary>
        public long SampleCount { get; private set; }
        public double Resistance { get; set; }
        public double NullOffset { get; set; }
        public int RawAdc { get; set; }

        public ChannelState(string name) { Name = name; }

        public void Feed(double value, int avgDepth)
        {
            Live = value;
            // The depth is set again before each Add, so the channel always averages at the
            // engine's current depth.
            Average.Depth = avgDepth;
            Average.Add(value);
            if (value > MaxPositive) MaxPositive = value;
            if (value < MaxNegative) MaxNegative = value;
            SampleCount++;
            SumForMean += value;
            SumSquaresForRms += value * value;
        }

        public void Reset(string stat)
        {
            switch (stat)
            {
                case "max_positive":
                    MaxPositive = double.MinValue; break;
                case "max_negative":
                    MaxNegative = double.MaxValue; break;
                case "mean":
                    // Mean and RMS share SampleCount, so resetting either one clears both sums and
                    // the count together. A sum is never divided by a count it wasn't built from.
                    SumForMean = 0; SampleCount = 0; SumSquaresForRms = 0; break;
                case "rms":
                    SumSquaresForRms = 0; SampleCount = 0; SumForMean = 0; break;
                // Peak-to-peak has no stored value of its own. Resetting it clears both extremes,
                // which also resets Max+ and Max-.
                case "peak_to_peak":
                    MaxPositive = double.MinValue;
                    MaxNegative = double.MaxValue;
                    break;
            }
        }

        public void ResetAll()
        {
            MaxPositive = double.MinValue;
            MaxNegative = double.MaxValue;
            SumForMean = 0;
            SumSquaresForRms = 0;
            SampleCount = 0;
        }
    }
}
