/*
 * Computes cursor measurements from trace data on demand. SetContext stores the latest traces and
 * cursor positions. Each GetStats call then builds a fresh dictionary from them: X-side and Y-side
 * stats per trace through CursorTraceInterpolator, followed by any registered derived stats.
 * Nothing is cached, so the stats always reflect the last SetContext call.
 */
namespace WELVALIX.Core.UI.Cursors;

/// <summary>
/// Cursor-based measurement provider — emits cursor_xa / cursor_xb /
/// delta_x / y_at_xa / y_at_xb / delta_y / slope / cursor_step{N}_* stats.
/// </summary>
public sealed class CursorResultsProvider
{
    private IReadOnlyList<(double[] x, double[] y)> _traces = Array.Empty<(double[] x, double[] y)>();
    private double? _cursorAx, _cursorBx, _cursorAy, _cursorBy;
    /// <summary>
    /// Keyed by stat name; registering the same key again replaces its function.
    /// </summary>
    private readonly Dictionary<string, Func<DerivedContext, double?>> _derivedProviders = new();

    /// <summary>Set the most-recent trace set + cursor state. Must be called BEFORE
    /// <see cref="GetStats"/>. Cursor state (AX/BX/AY/BY) is read at computation time
    /// — NOT bound — so cursor move events can call <see cref="SetContext"/> and then
    /// re-emit stats without re-subscribing.</summary>
    public void SetContext(
        IReadOnlyList<(double[] x, double[] y)> traces,
        double? cursorAx, double? cursorBx, double? cursorAy, double? cursorBy)
    {
        _traces = traces;
        _cursorAx = cursorAx;
        _cursorBx = cursorBx;
        _cursorAy = cursorAy;
        _cursorBy = cursorBy;
    }

    /// <summary>Register a derived stat by fixed key (e.g. "thd_v").</summary>
    public void RegisterDerivedProvider(string key, Func<DerivedContext, double?> compute)
    {
        _derivedProviders[key] = compute;
    }

    /// <summary>
    /// Emits <c>cursor_xa / cursor_xb / cursor_delta_x / cursor_y_at_xa / cursor_y_at_xb /
    /// cursor_delta_y / cursor_slope / cursor_ya / cursor_yb / cursor_delta_y_cursor /
    /// cursor_x_at_ya / cursor_x_at_yb</c> for the first trace, the same keys under
    /// <c>cursor_step{N}_</c> for every trace when there is more than one, and the
    /// registered derived stats.
    /// </summary>
    public MeasurementStats GetStats()
    {
        var values = new Dictionary<string, double>();
        // No entries are ever added here, so the protections map is always empty.
        var protections = new Dictionary<string, bool>();

        // With no traces even the derived providers are skipped.
        if (_traces.Count == 0)
            return new MeasurementStats(values, protections);

        // A side counts as placed only when both of its cursors are; a lone AX or AY emits nothing
        // for that side, not even its own position.
        bool xPlaced = _cursorAx.HasValue && _cursorBx.HasValue;
        bool yPlaced = _cursorAy.HasValue && _cursorBy.HasValue;

        var (xs, ys) = _traces[0];
        EmitForTrace(values, "cursor_", xs, ys, xPlaced, yPlaced);

        // Step keys appear only when there are several traces. Index 0 then repeats the first
        // trace under cursor_step0_, so with two traces cursor_xa and cursor_step0_xa hold the
        // same number.
        if (_traces.Count > 1)
        {
            for (int i = 0; i < _traces.Count; i++)
            {
                var (x, y) = _traces[i];
                EmitForTrace(values, $"cursor_step{i}_", x, y, xPlaced, yPlaced);
            }
        }

        // Derived stats are written last, so one registered under a built-in key overwrites that
        // value, and a null result leaves any built-in value in place.
        foreach (var (key, compute) in _derivedProviders)
        {
            var ctx = new DerivedContext(_traces, _cursorAx, _cursorBx, _cursorAy, _cursorBy);
            var val = compute(ctx);
            if (val.HasValue) values[key] = val.Value;
        }

        return new MeasurementStats(values, protections);
    }

    private void EmitForTrace(
        Dictionary<string, double> values,
        string prefix,
        double[] xs,
        double[] ys,
        bool xOn,
        bool yOn)
    {
        // X cursors placed → emit X-side stats including Y@X
        if (xOn)
        {
            // The null-forgiving reads hold because xOn is true only when both X cursors have
            // values.
            values[prefix + "xa"] = _cursorAx!.Value;
            values[prefix + "xb"] = _cursorBx!.Value;
            // B minus A, so BX left of AX gives a negative delta_x.
            values[prefix + "delta_x"] = _cursorBx.Value - _cursorAx.Value;

            // Y@X for both cursors
            var yAtXa = CursorTraceInterpolator.YAtX(xs, ys, _cursorAx.Value);
            var yAtXb = CursorTraceInterpolator.YAtX(xs, ys, _cursorBx.Value);
            if (yAtXa.HasValue) values[prefix + "y_at_xa"] = yAtXa.Value;
            if (yAtXb.HasValue) values[prefix + "y_at_xb"] = yAtXb.Value;

            // ΔY — only when both YatX values resolved
            if (yAtXa.HasValue && yAtXb.HasValue)
            {
                values[prefix + "delta_y"] = yAtXb.Value - yAtXa.Value;

                // Slope dY/dX — emitted only when the helper yields a ratio.
                var slope = CursorTraceInterpolator.Slope(
                    _cursorAx.Value, yAtXa.Value,
                    _cursorBx.Value, yAtXb.Value);
                // A missing ratio leaves the slope key absent, which the readout shows as a dash.
                if (slope.Ratio.HasValue)
                    values[prefix + "slope"] = slope.Ratio.Value;
            }
        }

        // Y cursors placed → emit Y-side stats including X@Y inverse lookup
        if (yOn)
        {
            values[prefix + "ya"] = _cursorAy!.Value;
            values[prefix + "yb"] = _cursorBy!.Value;
            // Named apart from delta_y, which is the trace difference between the X cursors; this
            // one is the plain gap between the Y cursors, also B minus A.
            values[prefix + "delta_y_cursor"] = _cursorBy.Value - _cursorAy.Value;

            // X@Y inverse for both Y cursors
            var xAtYa = CursorTraceInterpolator.XAtY(xs, ys, _cursorAy.Value);
            var xAtYb = CursorTraceInterpolator.XAtY(xs, ys, _cursorBy.Value);
            if (xAtYa.HasValue) values[prefix + "x_at_ya"] = xAtYa.Value;
            if (xAtYb.HasValue) values[prefix + "x_at_yb"] = xAtYb.Value;
        }
    }

    /// <summary>Lists the keys of the current stats.</summary>
    public List<string> GetAvailableSources() =>
        GetStats().Values.Keys.ToList();
}
