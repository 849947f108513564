/*
 * Turns cursor positions and the stats dictionary into ordered label/value rows for the readout.
 * Every number goes through CursorReadoutFormatter with the axis context of the quantity it
 * measures. Anything absent shows as a single dash, so row count and order stay fixed once a
 * cursor group is visible. The provider path adds trace-derived rows read from keys that
 * CursorResultsProvider.GetStats writes for the first trace only; the plain path uses cursor
 * positions alone.
 */
using WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.Core.UI.Cursors;

/// <summary>One formatted cursor readout row.</summary>
public readonly record struct CursorReadoutRow(string Label, string Value);

/// <summary>Cursor-readout axis context — what unit/type are the X and Y values?</summary>
public readonly record struct CursorAxis(
    AxisType Type,
    string BaseUnit,
    UnitMode UnitMode,
    string LockedPrefix);

/// <summary>Pure row-builder for the cursor readout.
/// Headless / no UI framework dependency so it is unit-testable.
/// Consumes <see cref="MeasurementStats"/> keys emitted by
/// <see cref="CursorResultsProvider"/> (e.g. <c>cursor_xa</c>, <c>cursor_y_at_xa</c>).</summary>
public static class CursorReadoutRowBuilder
{
    /// <summary>
    /// Shared placeholder for every value that cannot be computed, keeping the row layout stable.
    /// </summary>
    private const string Missing = "-";

    /// <summary>Builds rows from cursor state alone (legacy convenience overload).
    /// Source-stat-driven rows (Y@X, X@Y, slope) MUST go through
    /// <see cref="BuildFromProvider"/> instead.</summary>
    public static List<CursorReadoutRow> BuildXYRows(
        double? xA, double? xB, double? yA, double? yB,
        CursorAxis xAxis, CursorAxis yAxis)
    {
        var rows = new List<CursorReadoutRow>();
        // One placed cursor of a pair is enough to show that pair's rows; the other position and
        // the delta then read as a dash.
        bool showX = (xA.HasValue || xB.HasValue);
        bool showY = (yA.HasValue || yB.HasValue);
        if (showX)
        {
            rows.Add(new CursorReadoutRow("XA", FormatOrDash(xA, xAxis)));
            rows.Add(new CursorReadoutRow("XB", FormatOrDash(xB, xAxis)));
            // Deltas are B minus A, so the sign tells which cursor is further along the axis.
            rows.Add(new CursorReadoutRow("ΔX", Delta(xA, xB, xAxis)));
        }
        if (showY)
        {
            rows.Add(new CursorReadoutRow("YA", FormatOrDash(yA, yAxis)));
            rows.Add(new CursorReadoutRow("YB", FormatOrDash(yB, yAxis)));
            rows.Add(new CursorReadoutRow("ΔY", Delta(yA, yB, yAxis)));
        }
        return rows;
    }

    /// <summary>Builds rows from a stats provider snapshot — the source-of-truth path.
    /// Reads <c>cursor_y_at_xa</c>, <c>cursor_x_at_ya</c>, <c>cursor_slope</c> etc.,
    /// which only CursorResultsProvider produces.</summary>
    public static List<CursorReadoutRow> BuildFromProvider(
        MeasurementStats stats,
        double? xA, double? xB, double? yA, double? yB,
        CursorAxis xAxis, CursorAxis yAxis)
    {
        var rows = new List<CursorReadoutRow>();
        bool showX = (xA.HasValue || xB.HasValue);
        bool showY = (yA.HasValue || yB.HasValue);
        if (showX)
        {
            rows.Add(new CursorReadoutRow("XA", FormatOrDash(xA, xAxis)));
            rows.Add(new CursorReadoutRow("XB", FormatOrDash(xB, xAxis)));
            rows.Add(new CursorReadoutRow("ΔX", Delta(xA, xB, xAxis)));
            // These keys exist only when both X cursors are placed, because the provider skips the
            // whole X side otherwise; with a single X cursor these rows show a dash even though XA
            // or XB has a value.
            rows.Add(new CursorReadoutRow("Y@XA", FormatKeyOrDash(stats, "cursor_y_at_xa", yAxis)));
            rows.Add(new CursorReadoutRow("Y@XB", FormatKeyOrDash(stats, "cursor_y_at_xb", yAxis)));
            // This ΔY is the trace value at XB minus that at XA, unlike the ΔY of BuildXYRows,
            // which is the gap between the Y cursors; the Y-cursor group here has no delta row.
            rows.Add(new CursorReadoutRow("ΔY", FormatKeyOrDash(stats, "cursor_delta_y", yAxis)));
            // The slope label takes the raw base units of both axes, ignoring their unit mode and
            // locked prefix.
            rows.Add(new CursorReadoutRow("dY/dX", FormatSlopeOrDash(stats, "cursor_slope", yAxis.BaseUnit, xAxis.BaseUnit)));
        }
        if (showY)
        {
            rows.Add(new CursorReadoutRow("YA", FormatOrDash(yA, yAxis)));
            rows.Add(new CursorReadoutRow("YB", FormatOrDash(yB, yAxis)));
            // X@Y values are positions on the X axis, so they are formatted with the X axis
            // context.
            rows.Add(new CursorReadoutRow("X@YA", FormatKeyOrDash(stats, "cursor_x_at_ya", xAxis)));
            rows.Add(new CursorReadoutRow("X@YB", FormatKeyOrDash(stats, "cursor_x_at_yb", xAxis)));
        }
        return rows;
    }

    private static string FormatKeyOrDash(MeasurementStats stats, string key, CursorAxis? axis)
    {
        if (!stats.Values.TryGetValue(key, out double v))
            return Missing;
        if (axis is null)
            return CursorReadoutFormatter.Format(v, AxisType.Linear, "", UnitMode.Auto, "");
        return CursorReadoutFormatter.Format(v, axis.Value.Type, axis.Value.BaseUnit,
            axis.Value.UnitMode, axis.Value.LockedPrefix);
    }

    private static string FormatSlopeOrDash(MeasurementStats stats, string key, string yUnit, string xUnit)
    {
        if (!stats.Values.TryGetValue(key, out double ratio))
            return Missing;
        return CursorReadoutFormatter.FormatSlope(ratio, yUnit, xUnit);
    }

    private static string FormatOrDash(double? value, CursorAxis axis)
    {
        if (!value.HasValue) return Missing;
        return CursorReadoutFormatter.Format(value.Value, axis.Type, axis.BaseUnit,
            axis.UnitMode, axis.LockedPrefix);
    }

    private static string Delta(double? a, double? b, CursorAxis axis)
    {
        if (!a.HasValue || !b.HasValue) return Missing;
        return CursorReadoutFormatter.Format(b.Value - a.Value, axis.Type, axis.BaseUnit,
            axis.UnitMode, axis.LockedPrefix);
    }
}
