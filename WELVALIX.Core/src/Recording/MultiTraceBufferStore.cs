/*
 * Collects measurement messages, from the bus or from a replayed list, into time/value buffers
 * keyed by instrument and channel, and keeps them only while the recording state is Recording.
 * State changes arrive as configReply messages from system.buffer. They set the session start and
 * end times and append transition markers, and pairs of those markers give the pause intervals
 * used to convert between wall-clock and elapsed recording time. Alongside the buffers it keeps
 * the latest value per field, range-change markers and sweep samples, which are grouped into
 * curves on request. One lock guards all shared collections, and readers receive copied arrays
 * rather than the live lists.
 */
using WELVALIX.Core.Comms;
using WELVALIX.Core.UI;

namespace WELVALIX.Core.Recording;

public sealed class MultiTraceBufferStore
{
    /// <summary>
    /// Capacity given to every StreamingTraceBuffer created by AppendToBuffer; each
    /// instrument/channel pair gets its own buffer of this size.
    /// </summary>
    private const int DefaultCapacity = 100_000;
    private readonly IBus _bus;
    /// <summary>
    /// Keyed by source and stripped channel name: a field "ch1_current" from source "a" lands under
    /// ("a", "ch1"), while "_normalised" fields keep their full key.
    /// </summary>
    private readonly Dictionary<(string InstrumentId, string Channel), StreamingTraceBuffer> _buffers = new();
    private readonly List<MarkerRecord> _markers = new();
    /// <summary>
    /// Last range seen per channel, used only to detect a change; the first value seen for a
    /// channel records no marker.
    /// </summary>
    private readonly Dictionary<(string InstrumentId, string Channel), int> _lastRange = new();
    private readonly List<RangeMarker> _rangeMarkers = new();
    /// <summary>
    /// Holds every finite numeric field of an accepted measurement, not just the buffered channels,
    /// so values such as ranges can be read back too.
    /// </summary>
    private readonly Dictionary<(string Src, string Field), double> _latestFields = new();
    /// <summary>
    /// Sweep samples per source, appended in arrival order, which GetParametricSeries relies on for
    /// curve ordering.
    /// </summary>
    private readonly Dictionary<string, List<ParametricSample>> _parametric = new();
    private readonly object _lock = new();

    /// <summary>
    /// Defaults to Idle, so measurements are dropped until a Recording transition arrives.
    /// </summary>
    private SystemRecordingState _state;
    /// <summary>
    /// True while LoadRecordedSession replays messages; live bus messages are ignored during that
    /// time.
    /// </summary>
    private bool _loading;
    private double? _sessionStartUtcMicros;
    private long? _recordingEndedAtUtcMicros;
    private BusConsumer? _consumer;

    public MultiTraceBufferStore(IBus bus)
    {
        _bus = bus;
    }

    /// <summary>
    /// Calling this twice subscribes only once, because the existing consumer is kept; Detach then
    /// allows a fresh Attach.
    /// </summary>
    public void Attach()
    {
        lock (_lock)
        {
            if (_consumer != null)
                return;
            _consumer = new BusConsumer(this);
            _bus.Subscribe("*", _consumer);
        }
    }

    public void Detach()
    {
        lock (_lock)
        {
            if (_consumer == null)
                return;
            _bus.Unsubscribe(_consumer);
            _consumer = null;
        }
    }

    public double? SessionStartUtcMicros
    {
        get
        {
            lock (_lock)
            {
                return _sessionStartUtcMicros;
            }
        }
    }

    /// <summary>
    /// Wall-clock timestamp that should be treated as the present for retention and graph
    /// right-edge calculations. While recording this tracks <see cref="WelvalixMessage.NowMicroseconds"/>.
    /// Once a session ends, it is frozen at the recording stop marker so a completed recording
    /// is not aged out by later wall-clock time while it remains loaded.
    /// </summary>
    public long EffectiveCurrentUtcMicros
    {
        get
        {
            lock (_lock)
            {
                return _recordingEndedAtUtcMicros ?? WelvalixMessage.NowMicroseconds();
            }
        }
    }

    /// <summary>
    /// Looks up the buffer under the lock but reads the window after releasing it. An unknown
    /// instrument/channel pair yields two empty arrays rather than null.
    /// </summary>
    public (double[] X, double[] Y) GetWindow(string instrumentId, string channel, double t0, double t1)
    {
        StreamingTraceBuffer? buffer;
        lock (_lock)
        {
            _buffers.TryGetValue((instrumentId, channel), out buffer);
        }

        return buffer?.GetWindow(t0, t1) ?? (Array.Empty<double>(), Array.Empty<double>());
    }

    public IReadOnlyList<MarkerRecord> Markers
    {
        get
        {
            lock (_lock)
            {
                // Returns a copy so callers can enumerate while HandleStateChange keeps appending.
                return _markers.ToArray();
            }
        }
    }

    public IReadOnlyList<RangeMarker> RangeMarkers
    {
        get
        {
            lock (_lock)
            {
                return _rangeMarkers.ToArray();
            }
        }
    }

    /// <summary>
    /// Snapshot the latest numeric value published for an instrument field.
    /// Returns <c>false</c> when the field has never been seen on this session.
    /// </summary>
    public bool TryGetLatestField(string instrumentId, string fieldName, out double value)
    {
        lock (_lock)
        {
            return _latestFields.TryGetValue((instrumentId, fieldName), out value);
        }
    }

    /// <summary>
    /// Convert a wall-clock timestamp (the <see cref="StreamingTraceBuffer"/> time-axis domain)
    /// into elapsed recording microseconds, subtracting any time spent paused so resume gaps
    /// don't appear as elapsed time. Returns 0 when no session exists.
    /// </summary>
    public double WallToElapsedRecordingMicros(double tUtcMicros)
    {
        lock (_lock)
        {
            if (_sessionStartUtcMicros is not { } sessionStart)
                return 0;
            // Times at or before the session start count as zero elapsed time, never negative.
            if (tUtcMicros <= sessionStart)
                return 0;
            double totalMicros = tUtcMicros - sessionStart;
            // Pauses are visited in marker order. Example: start 1000, pause [3000, 5000], t =
            // 6000 gives 5000 - 2000 = 3000. For t = 4000, the pause is clamped to 4000 and the
            // result is 3000 - 1000 = 2000. Pauses starting at or after t stop the loop.
            foreach ((double pauseStart, double pauseEnd) in EnumeratePauseIntervalsLocked())
            {
                if (tUtcMicros <= pauseStart)
                    break;
                double clampEnd = Math.Min(pauseEnd, tUtcMicros);
                totalMicros -= clampEnd - pauseStart;
            }

            return totalMicros;
        }
    }

    /// <summary>
    /// Inverse of <see cref="WallToElapsedRecordingMicros"/>: map elapsed recording
    /// microseconds back to the equivalent wall-clock timestamp. Pause intervals contribute
    /// zero elapsed time, so each pause that starts at or before the running wall time
    /// shifts the result by that pause's length.
    /// </summary>
    public double ElapsedRecordingMicrosToWall(double elapsedMicros)
    {
        lock (_lock)
        {
            if (_sessionStartUtcMicros is not { } sessionStart)
                return 0;
            if (elapsedMicros <= 0)
                return sessionStart;
            // Starts as if there were no pauses, then pushes the time forward by each pause it has
            // reached. Example: start 1000, pause [3000, 5000], elapsed 3000 gives wall 4000; the
            // pause starts at or before that, so the result is 6000, which matches the forward
            // conversion.
            double wall = sessionStart + elapsedMicros;
            foreach ((double pauseStart, double pauseEnd) in EnumeratePauseIntervalsLocked())
            {
                // A pause starting exactly at the running wall time is still added, so an elapsed
                // value landing on a pause start maps to that pause's end.
                if (pauseStart > wall)
                    break;
                wall += pauseEnd - pauseStart;
            }

            return wall;
        }
    }

    /// <summary>
    /// Load previously recorded messages into this buffer store so a session can be
    /// replayed without re-running it. Clears any in-memory state and processes the
    /// supplied messages as if they were live: state markers reset buffers on Recording
    /// transitions, measurements are filtered by current state, etc. Bypasses the bus —
    /// messages are processed synchronously on the caller.
    /// </summary>
    public void LoadRecordedSession(IEnumerable<WelvalixMessage> messages)
    {
        lock (_lock)
        {
            // Setting this before clearing makes OnBusMessage drop live messages, so replayed and
            // live data never interleave in the rebuilt buffers.
            _loading = true;
            _state = SystemRecordingState.Idle;
            _buffers.Clear();
            _markers.Clear();
            _rangeMarkers.Clear();
            _lastRange.Clear();
            _latestFields.Clear();
            _parametric.Clear();
            _sessionStartUtcMicros = null;
            _recordingEndedAtUtcMicros = null;
        }

        // The lock is released while replaying because ProcessMessage and its helpers take the
        // same lock step by step.
        try
        {
            foreach (WelvalixMessage m in messages)
                ProcessMessage(m);
        }
        finally
        {
            // The finally block clears the flag even if enumeration or processing throws, so live
            // input resumes.
            lock (_lock)
                _loading = false;
        }
    }

    private void OnBusMessage(WelvalixMessage message)
    {
        lock (_lock)
        {
            // The flag is only checked under the lock; the message is then processed outside it.
            if (_loading)
                return;
        }

        ProcessMessage(message);
    }

    private void ProcessMessage(WelvalixMessage message)
    {
        // The state must arrive as a boxed int; any other type skips this branch, and the message
        // then falls through to the measurement check and is ignored.
        if (message.Type == "configReply"
            && message.Src == "system.buffer"
            && message.Fields.TryGetValue("recordingState", out object? stateObj)
            && stateObj is int stateInt)
        {
            HandleStateChange((SystemRecordingState)stateInt, message.T);
            return;
        }

        if (message.Type != "measurement")
            return;

        SystemRecordingState current;
        // Reads the state once; a transition arriving after this read does not stop the
        // measurement already accepted here.
        lock (_lock)
        {
            current = _state;
        }

        // Measurements that arrive outside the Recording state are dropped.
        if (current != SystemRecordingState.Recording)
            return;

        IngestMeasurement(message);
    }

    private void HandleStateChange(SystemRecordingState next, long tUtcMicros)
    {
        lock (_lock)
        {
            SystemRecordingState prior = _state;
            // Repeated announcements of the same state are ignored and add no marker, so the
            // marker list holds only real transitions for pause pairing.
            if (next == prior)
                return;

            // Starting a brand-new session (Idle → Recording, not a resume from Paused):
            // wipe everything and capture the session start. Resume from Paused preserves state
            // so the user can pause and resume without losing data.
            if (prior == SystemRecordingState.Idle
                && next == SystemRecordingState.Recording)
            {
                _buffers.Clear();
                _markers.Clear();
                _rangeMarkers.Clear();
                _lastRange.Clear();
                _latestFields.Clear();
                _parametric.Clear();
                _sessionStartUtcMicros = tUtcMicros;
            }

            // Any exit from Recording freezes EffectiveCurrentUtcMicros at this time; re-entering
            // Recording clears it so the property follows the clock again.
            if (prior == SystemRecordingState.Recording
                && next != SystemRecordingState.Recording)
            {
                _recordingEndedAtUtcMicros = tUtcMicros;
            }
            else if (next == SystemRecordingState.Recording)
            {
                _recordingEndedAtUtcMicros = null;
            }

            // Appended after the reset above, so a new session's marker list starts with its own
            // Idle → Recording marker.
            _markers.Add(new MarkerRecord(tUtcMicros, prior, next));
            _state = next;
        }
    }

    private void IngestMeasurement(WelvalixMessage message)
    {
        double t = message.T;

        // A message carrying a "series" field is also a sweep sample, and its channel values are
        // gathered here as they are parsed.
        Dictionary<string, double>? parametric = message.Fields.ContainsKey("series")
            ? new Dictionary<string, double>()
            : null;

        foreach (KeyValuePair<string, object> kvp in message.Fields)
        {
            string key = kvp.Key;
            // Keys that are empty or begin with an underscore are skipped, as are values that do
            // not convert to a finite double.
            if (key.Length == 0 || key[0] == '_')
                continue;
            if (!WelvalixNumericConvert.TryToDouble(kvp.Value, out double v))
                continue;
            if (double.IsNaN(v) || double.IsInfinity(v))
                continue;

            lock (_lock)
            {
                _latestFields[(message.Src, key)] = v;
            }

            // Only "_current" and "_normalised" fields are buffered. Other numeric fields update
            // only the latest values and, for "_range", the range markers.
            if (key.EndsWith("_current", StringComparison.Ordinal))
            {
                string channelKey = key[..^"_current".Length];
                AppendToBuffer(message.Src, channelKey, t, v);
                // Sweep channels use the stripped name, so GetParametricSeries is queried with
                // "ch1", not "ch1_current".
                if (parametric != null)
                    parametric[channelKey] = v;
            }
            else if (key.EndsWith("_normalised", StringComparison.Ordinal))
            {
                AppendToBuffer(message.Src, key, t, v);
            }

            // "_range_label" fields are excluded so a label field never produces range markers.
            if (key.EndsWith("_range", StringComparison.Ordinal)
                && !key.EndsWith("_range_label", StringComparison.Ordinal))
            {
                string rangeChannel = key[..^"_range".Length];
                // The cast truncates toward zero, so 2.7 is treated as range 2.
                int rangeInt = (int)v;
                lock (_lock)
                {
                    (string, string) rangeKey = (message.Src, rangeChannel);
                    // Example: a channel at range 2 that now reports 3 adds a marker from 2 to 3
                    // at this message's time; repeating 3 adds nothing.
                    if (_lastRange.TryGetValue(rangeKey, out int prev) && prev != rangeInt)
                        _rangeMarkers.Add(new RangeMarker(t, message.Src, rangeChannel, prev, rangeInt));
                    _lastRange[rangeKey] = rangeInt;
                }
            }
        }

        // Samples are stored only when at least one "_current" channel was found; a series message
        // without such channels leaves no sample.
        if (parametric is { Count: > 0 })
        {
            // A series value that does not convert to a long falls back to series 0, and a missing
            // or invalid series_value or series_label falls back to 0.0 or an empty label.
            int series = WelvalixNumericConvert.TryToLong(message.Fields["series"], out long seriesLong)
                ? (int)seriesLong
                : 0;
            double seriesValue = message.Fields.TryGetValue("series_value", out object? sv)
                && WelvalixNumericConvert.TryToDouble(sv, out double svd)
                    ? svd
                    : 0.0;
            string seriesLabel = message.Fields.TryGetValue("series_label", out object? sl)
                && sl is string slStr
                    ? slStr
                    : string.Empty;

            lock (_lock)
            {
                if (!_parametric.TryGetValue(message.Src, out List<ParametricSample>? list))
                {
                    list = new List<ParametricSample>();
                    _parametric[message.Src] = list;
                }
                list.Add(new ParametricSample(series, seriesValue, seriesLabel, parametric));
            }
        }
    }

    /// <summary>
    /// Reconstruct the per-series two-dimensional curves for an instrument from the accumulated
    /// parametric samples. Returns one entry per series value encountered, in the order the
    /// series first appeared. Each entry's X and Y arrays have matching length, in firing order.
    /// </summary>
    public ParametricCurve[] GetParametricSeries(string instrumentId, string xChannel, string yChannel)
    {
        lock (_lock)
        {
            if (!_parametric.TryGetValue(instrumentId, out List<ParametricSample>? samples) || samples.Count == 0)
                return Array.Empty<ParametricCurve>();

            var orderedSeries = new List<int>();
            var bySeries = new Dictionary<int, (double Value, string Label, List<double> X, List<double> Y)>();
            foreach (ParametricSample sample in samples)
            {
                // Samples lacking either requested channel are skipped, so every curve has
                // matching X and Y lengths.
                if (!sample.Channels.TryGetValue(xChannel, out double x)
                    || !sample.Channels.TryGetValue(yChannel, out double y))
                    continue;

                // The bucket is a tuple copy, but its lists are shared references, so adding to
                // Item3 and Item4 updates the stored entry without writing it back. Value and
                // label come from the first sample of each series.
                if (!bySeries.TryGetValue(sample.Series, out (double, string, List<double>, List<double>) bucket))
                {
                    bucket = (sample.SeriesValue, sample.SeriesLabel, new List<double>(), new List<double>());
                    bySeries[sample.Series] = bucket;
                    orderedSeries.Add(sample.Series);
                }
                bucket.Item3.Add(x);
                bucket.Item4.Add(y);
            }

            var curves = new ParametricCurve[orderedSeries.Count];
            for (int i = 0; i < orderedSeries.Count; i++)
            {
                (double value, string label, List<double> xs, List<double> ys) = bySeries[orderedSeries[i]];
                // Lists are copied into fresh arrays, so returned curves do not change as new
                // samples arrive.
                curves[i] = new ParametricCurve(orderedSeries[i], value, label, xs.ToArray(), ys.ToArray());
            }

            return curves;
        }
    }

    private void AppendToBuffer(string instrumentId, string channelKey, double t, double v)
    {
        var key = (instrumentId, channelKey);
        lock (_lock)
        {
            // Buffers are created lazily on the first value for a channel, so GetWindow returns
            // empty arrays for channels that never reported.
            if (!_buffers.TryGetValue(key, out StreamingTraceBuffer? buffer))
            {
                buffer = new StreamingTraceBuffer(DefaultCapacity);
                _buffers[key] = buffer;
            }

            buffer.Add(t, v);
        }
    }

    /// <summary>
    /// Iterates the recording's pause intervals as <c>[pauseStart, pauseEnd]</c> pairs by
    /// pairing consecutive markers. A pause still open at the end closes at the maximum value
    /// of double (open-ended). Callers must hold <c>_lock</c> for the whole enumeration since
    /// markers can mutate during the recording.
    /// </summary>
    private IEnumerable<(double pauseStart, double pauseEnd)> EnumeratePauseIntervalsLocked()
    {
        double? pauseOpen = null;
        foreach (MarkerRecord marker in _markers)
        {
            // Any exit from Recording opens a pause. Re-entering Recording closes it only if one
            // is open, so the first Idle → Recording marker yields nothing.
            if (marker.From == SystemRecordingState.Recording
                && marker.To != SystemRecordingState.Recording)
            {
                pauseOpen = marker.TUtcMicros;
            }
            else if (marker.From != SystemRecordingState.Recording
                     && marker.To == SystemRecordingState.Recording
                     && pauseOpen.HasValue)
            {
                yield return (pauseOpen.Value, marker.TUtcMicros);
                pauseOpen = null;
            }
        }

        if (pauseOpen.HasValue)
            yield return (pauseOpen.Value, double.MaxValue);
    }

    public sealed record MarkerRecord(double TUtcMicros, SystemRecordingState From, SystemRecordingState To);

    public sealed record RangeMarker(double TUtcMicros, string InstrumentId, string Channel, int FromRange, int ToRange);

    /// <summary>
    /// Two-dimensional curve for one series value of a parametric (sweep) experiment. X and Y are
    /// the captured channel pair values for that series; <see cref="Series"/> identifies the
    /// position and <see cref="SeriesValue"/>/<see cref="SeriesLabel"/> drive the legend.
    /// </summary>
    public sealed record ParametricCurve(
        int Series,
        double SeriesValue,
        string SeriesLabel,
        double[] X,
        double[] Y);

    private sealed record ParametricSample(
        int Series,
        double SeriesValue,
        string SeriesLabel,
        IReadOnlyDictionary<string, double> Channels);

    /// <summary>
    /// Routes bus deliveries into OnBusMessage, which checks the loading flag before processing.
    /// </summary>
    private sealed class BusConsumer(MultiTraceBufferStore owner) : IMessageConsumer
    {
        public void OnMessage(WelvalixMessage message)
        {
            owner.OnBusMessage(message);
        }
    }
}
