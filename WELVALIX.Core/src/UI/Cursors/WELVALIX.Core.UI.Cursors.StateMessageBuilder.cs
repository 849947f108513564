/*
 * Packs cursor visibility, the four optional cursor positions and per-axis unit metadata into a
 * message's field map, and reads such a map back into a snapshot. Build stamps the message with
 * the current time, the message type and the source instrument, then writes flags, positions and
 * axis fields. TryParse reverses this and tolerates any missing or wrongly typed field. Both
 * directions share the key constants, so renaming one changes the wire format for writer and
 * reader alike.
 */
using WELVALIX.Core.Comms;
using WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.Core.UI.Cursors;

/// <summary>
/// Builds and parses the cursorState UI message. The wire carries:
///   - boolean state (showX, showY)
///   - raw cursor positions in BASE units (xa..yb)
///   - explicit axis metadata (xBaseUnit, xUnitMode, xLockedPrefix, plus y equivalents)
/// </summary>
public static class CursorStateMessageBuilder
{
    public const string TypeName = "cursorState";

    public const string FieldShowX = "showX";
    public const string FieldShowY = "showY";
    public const string FieldXa = "xa";
    public const string FieldXb = "xb";
    public const string FieldYa = "ya";
    public const string FieldYb = "yb";

    public const string FieldXBaseUnit = "xBaseUnit";
    public const string FieldXUnitMode = "xUnitMode";
    public const string FieldXLockedPrefix = "xLockedPrefix";
    public const string FieldXAxisType = "xAxisType";
    public const string FieldYBaseUnit = "yBaseUnit";
    public const string FieldYUnitMode = "yUnitMode";
    public const string FieldYLockedPrefix = "yLockedPrefix";
    public const string FieldYAxisType = "yAxisType";

    /// <summary>
    /// Overload for callers with no axis metadata; no unit fields are written.
    /// </summary>
    public static WelvalixMessage Build(
        string instrumentId,
        bool showX,
        bool showY,
        double? xa,
        double? xb,
        double? ya,
        double? yb)
        => Build(instrumentId, showX, showY, xa, xb, ya, yb, xAxis: null, yAxis: null);

    public static WelvalixMessage Build(
        string instrumentId,
        bool showX,
        bool showY,
        double? xa,
        double? xb,
        double? ya,
        double? yb,
        CursorAxis? xAxis,
        CursorAxis? yAxis)
    {
        var msg = new WelvalixMessage
        {
            T = WelvalixMessage.NowMicroseconds(),
            Type = TypeName,
            Src = instrumentId,
        };

        // Flags are always written, while each position is written only when it has a value, so an
        // absent key means no cursor.
        msg.Fields[FieldShowX] = showX;
        msg.Fields[FieldShowY] = showY;
        if (xa.HasValue) msg.Fields[FieldXa] = xa.Value;
        if (xb.HasValue) msg.Fields[FieldXb] = xb.Value;
        if (ya.HasValue) msg.Fields[FieldYa] = ya.Value;
        if (yb.HasValue) msg.Fields[FieldYb] = yb.Value;

        WriteAxis(msg, xAxis, FieldXBaseUnit, FieldXUnitMode, FieldXLockedPrefix, FieldXAxisType);
        WriteAxis(msg, yAxis, FieldYBaseUnit, FieldYUnitMode, FieldYLockedPrefix, FieldYAxisType);

        return msg;
    }

    private static void WriteAxis(
        WelvalixMessage msg,
        CursorAxis? axis,
        string baseUnitKey,
        string unitModeKey,
        string lockedPrefixKey,
        string axisTypeKey)
    {
        // A null axis writes none of its four keys; the reader then finds no base unit and returns
        // a null axis.
        if (axis is not CursorAxis a) return;
        msg.Fields[baseUnitKey] = a.BaseUnit;
        // Enums travel as their names and are matched by Enum.TryParse on the way back.
        msg.Fields[unitModeKey] = a.UnitMode.ToString();
        msg.Fields[lockedPrefixKey] = a.LockedPrefix;
        msg.Fields[axisTypeKey] = a.Type.ToString();
    }

    public static bool TryParse(
        IReadOnlyDictionary<string, object> fields,
        out CursorStateSnapshot snapshot)
    {
        // A missing or non-bool flag counts as false.
        var showX = fields.TryGetValue(FieldShowX, out var sx) && sx is bool bx && bx;
        var showY = fields.TryGetValue(FieldShowY, out var sy) && sy is bool by && by;

        // Only boxed double values are accepted; an integer or string stored under a position key
        // reads as null.
        double? Get(string key) =>
            fields.TryGetValue(key, out var v) && v is double d ? d : null;

        // Positions are dropped when their axis is hidden, even if they are present in the fields.
        var xaOut = showX ? Get(FieldXa) : null;
        var xbOut = showX ? Get(FieldXb) : null;
        var yaOut = showY ? Get(FieldYa) : null;
        var ybOut = showY ? Get(FieldYb) : null;

        var xAxis = ParseAxis(fields, FieldXBaseUnit, FieldXUnitMode, FieldXLockedPrefix, FieldXAxisType);
        var yAxis = ParseAxis(fields, FieldYBaseUnit, FieldYUnitMode, FieldYLockedPrefix, FieldYAxisType);

        snapshot = new CursorStateSnapshot(showX, showY, xaOut, xbOut, yaOut, ybOut, xAxis, yAxis);
        // Never fails: every malformed field falls back to a default, so the result is always
        // true.
        return true;
    }

    private static CursorAxis? ParseAxis(
        IReadOnlyDictionary<string, object> fields,
        string baseUnitKey,
        string unitModeKey,
        string lockedPrefixKey,
        string axisTypeKey)
    {
        // Base unit is the required key: without a string there, the axis is null regardless of
        // the other three keys.
        if (!fields.TryGetValue(baseUnitKey, out var raw) || raw is not string baseUnit)
            return null;

        // Unknown or absent names fall back to the enum's default value rather than rejecting the
        // axis.
        var axisType = fields.TryGetValue(axisTypeKey, out var ae) && ae is string aet && Enum.TryParse<AxisType>(aet, out var parsedAxis)
            ? parsedAxis
            : default(AxisType);

        var unitMode = fields.TryGetValue(unitModeKey, out var me) && me is string s && Enum.TryParse<UnitMode>(s, out var parsed)
            ? parsed
            : default(UnitMode);

        // A missing prefix becomes an empty string.
        var lockedPrefix = fields.TryGetValue(lockedPrefixKey, out var lp) && lp is string lps ? lps : "";

        return new CursorAxis(axisType, baseUnit, unitMode, lockedPrefix);
    }
}

/// <summary>
/// Snapshot of cursor state: enable flags + raw base-unit positions + explicit axis metadata.
/// </summary>
public sealed record CursorStateSnapshot(
    bool ShowX,
    bool ShowY,
    double? Xa,
    double? Xb,
    double? Ya,
    double? Yb,
    CursorAxis? XAxis = null,
    CursorAxis? YAxis = null);
