/*
 * Groups streamed sweep points by step: OnProgress appends to parallel x and y lists for the step,
 * and GetTraces copies each step into arrays in ascending step order.
 */
using System.Collections.Generic;
namespace WELVALIX.Core.UI;

public sealed class SweepTraceCollator
{
    private readonly SortedDictionary<int, List<double>> _xByStep = new();
    private readonly SortedDictionary<int, List<double>> _yByStep = new();

    public readonly record struct Trace(double[] X, double[] Y);

    public void OnProgress(int step, double x, double y)
    {
        // Both lists are created together the first time a step appears, so the y dictionary
        // always has every key the x one has.
        if (!_xByStep.TryGetValue(step, out var xs)) { xs = new List<double>(); _xByStep[step] = xs; _yByStep[step] = new List<double>(); }
        xs.Add(x);
        _yByStep[step].Add(y);
    }

    public void Clear() { _xByStep.Clear(); _yByStep.Clear(); }

    public IReadOnlyDictionary<int, Trace> GetTraces()
    {
        var map = new SortedDictionary<int, Trace>();
        foreach (var (step, xs) in _xByStep)
        {
            var ys = _yByStep[step];
            map[step] = new Trace(xs.ToArray(), ys.ToArray());
        }
        return map;
    }
}
