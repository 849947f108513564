/*
 * Averages the newest Depth samples in a fixed-size ring. Add overwrites the oldest slot once
 * full. Average walks backwards from the newest value.
 */
namespace WELVALIX.Core.UI;

public sealed class RollingAverage
{
    private readonly double[] _buffer;
    private int _head;
    private int _count;
    private int _depth;

    public RollingAverage(int capacity, int depth = 0)
    {
        _buffer = new double[capacity];
        // A depth of 0 or less means the whole capacity; a larger depth is capped at capacity.
        _depth = depth > 0 ? Math.Min(depth, capacity) : capacity;
    }

    public int Count => _count;

    public int Depth
    {
        get => _depth;
        // The setter clamps to [1, capacity], so assigning 0 gives 1, unlike the constructor,
        // where 0 means full capacity.
        set => _depth = Math.Clamp(value, 1, _buffer.Length);
    }

    public void Add(double value)
    {
        _buffer[_head] = value;
        _head = (_head + 1) % _buffer.Length;
        if (_count < _buffer.Length)
            _count++;
    }

    public double Average
    {
        get
        {
            if (_count == 0) return 0.0;
            // Worked example: capacity 5, depth 3, after adding 1,2,3,4 the head is 4, so the sum
            // walks indices 3,2,1 and gives (4+3+2)/3 = 3.
            var n = Math.Min(_depth, _count);
            double sum = 0;
            var idx = (_head - 1 + _buffer.Length) % _buffer.Length;
            for (var i = 0; i < n; i++)
            {
                sum += _buffer[idx];
                idx = (idx - 1 + _buffer.Length) % _buffer.Length;
            }
            return sum / n;
        }
    }

    /// <summary>
    /// Reset keeps Depth as it is and empties only the samples.
    /// </summary>
    public void Reset()
    {
        _head = 0;
        _count = 0;
        Array.Clear(_buffer);
    }
}
