/*
 * Stores time and value pairs in two parallel fixed-size arrays that share one head index,
 * overwriting the oldest pair when full. Add, GetWindow, GetAll and Clear take one lock, and the
 * read methods copy out oldest-first arrays.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Fixed-capacity O(1)-amortised ring buffer for streaming live traces.
/// Supports concurrent reads and writes via a lock on the container.
/// </summary>
public sealed class StreamingTraceBuffer
{
    private readonly double[] _times;
    private readonly double[] _values;
    private int _head;
    private int _count;
    private readonly object _lock = new();

    public StreamingTraceBuffer(int capacity)
    {
        _times = new double[capacity];
        _values = new double[capacity];
    }

    public int Count => _count;
    public int Capacity => _times.Length;

    /// <summary>
    /// OldestTime and NewestTime read the arrays without taking the lock.
    /// </summary>
    public double OldestTime => _count > 0 ? _times[OldestIndex] : 0;
    public double NewestTime => _count > 0 ? _times[NewestIndex] : 0;

    /// <summary>
    /// Before the ring fills, the oldest sample is at slot 0. After it fills, head points at the
    /// slot written next, which is the oldest. For example, with capacity 3, four adds leave head
    /// at 1, so slot 1 is oldest.
    /// </summary>
    private int OldestIndex => _count < _times.Length ? 0 : _head;
    /// <summary>
    /// Adding capacity before the modulo keeps the index non-negative when head is 0, so the newest
    /// slot wraps to capacity - 1.
    /// </summary>
    private int NewestIndex => (_head - 1 + _times.Length) % _times.Length;

    /// <summary>Appends a data point. If full, silently overwrites the oldest.</summary>
    public void Add(double time, double value)
    {
        lock (_lock)
        {
            _times[_head] = time;
            _values[_head] = value;
            _head = (_head + 1) % _times.Length;
            if (_count < _times.Length)
                _count++;
        }
    }

    /// <summary>Returns all valid (time, value) pairs within [startTime, endTime].</summary>
    public (double[] times, double[] values) GetWindow(double startTime, double endTime)
    {
        lock (_lock)
        {
            if (_count == 0)
                return (Array.Empty<double>(), Array.Empty<double>());

            var oldest = OldestIndex;
            var resultTimes = new List<double>();
            var resultValues = new List<double>();

            // Every sample is checked instead of stopping at the first one past endTime, so times
            // that are not in order are still filtered correctly.
            for (var i = 0; i < _count; i++)
            {
                var idx = (oldest + i) % _times.Length;
                var t = _times[idx];
                // Both bounds are inclusive: a sample exactly at startTime or endTime is returned.
                if (t < startTime) continue;
                if (t > endTime) continue;
                resultTimes.Add(t);
                resultValues.Add(_values[idx]);
            }

            return (resultTimes.ToArray(), resultValues.ToArray());
        }
    }

    /// <summary>Returns all valid data points in ring order (oldest first).</summary>
    public (double[] times, double[] values) GetAll()
    {
        lock (_lock)
        {
            if (_count == 0)
                return (Array.Empty<double>(), Array.Empty<double>());

            var resultTimes = new double[_count];
            var resultValues = new double[_count];
            var oldest = OldestIndex;

            for (var i = 0; i < _count; i++)
            {
                var idx = (oldest + i) % _times.Length;
                resultTimes[i] = _times[idx];
                resultValues[i] = _values[idx];
            }

            return (resultTimes, resultValues);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            // Old samples stay in the arrays, but with count 0 they are never read again and are
            // overwritten by later adds starting at slot 0.
            _head = 0;
            _count = 0;
        }
    }
}
