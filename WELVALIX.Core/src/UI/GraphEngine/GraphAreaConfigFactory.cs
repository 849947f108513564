/*
 * Turns a graph-type string and an instrument's channel list into a full set of axis and area
 * settings. Create dispatches on the type name to one of two builders. Each builder reads only the
 * descriptor's channels, mainly the first ones and their units, and returns fresh settings
 * records. Nothing is cached or shared between calls.
 */
using WELVALIX.Core.Instruments;

namespace WELVALIX.Core.UI.GraphEngine;

public static class GraphAreaConfigFactory
{
    /// <summary>
    /// Matching is exact and case-sensitive. Any other string, including a different casing, yields
    /// null, so callers must handle a missing configuration.
    /// </summary>
    public static GraphAreaSettings? Create(string graphType, InstrumentDescriptor descriptor) => graphType switch
    {
        "stripChart" => BuildStripChart(descriptor),
        "curvePlot"  => BuildCurvePlot(descriptor),
        _            => null,
    };

    // Strip chart: X = elapsed time (locked seconds); Y = first channel's current
    // (Auto unit). The overview axis is a dummy Fixed ±2 axis with only the zero
    // tick labeled.
    private static GraphAreaSettings BuildStripChart(InstrumentDescriptor d)
    {
        // With no channels, ch0 is null, the Y label falls back to "Y" and the base unit to an
        // empty string. Only the first channel is ever placed on Y here.
        var ch0 = d.Channels.Count > 0 ? d.Channels[0] : null;

        var x = new GraphAxisSettings
        {
            Label = "T ELAPSED (s)",
            BaseUnit = "s", UnitMode = UnitMode.Locked, LockedPrefix = "",
            MajorDivisions = 10, MinorPerMajor = 5,
            ZeroAtOrigin = false, IncludeZero = false,
            RangeMode = RangeMode.Auto,
        };
        var y = new GraphAxisSettings
        {
            Label = ch0 != null ? $"{ch0.DisplayName} Current" : "Y",
            BaseUnit = ch0?.Unit ?? "",
            UnitMode = UnitMode.Auto,
            MajorDivisions = 8, MinorPerMajor = 5,
            ZeroAtOrigin = false, IncludeZero = true,
            RangeMode = RangeMode.Auto,
        };
        var yDummy = new GraphAxisSettings
        {
            Label = "", BaseUnit = "", UnitMode = UnitMode.Auto,
            MajorDivisions = 4, MinorPerMajor = 5,
            ZeroAtOrigin = false, IncludeZero = true,
            RangeMode = RangeMode.Fixed, FixedMin = -2, FixedMax = 2,
            ShowOnlyZeroLabel = true,
        };

        return new GraphAreaSettings(
            XAxis: x, YAxis: y,
            ShowTitleBox: true,
            GraphKeysMode: 0, InfoDisplayMode: 1,
            OverviewYAxis: yDummy,
            OverviewShowZoomButtons: false);
    }

    // Curve plot: X = first channel, Y = a channel with current unit (A) when
    // present, else the second channel. A current axis is locked to the milli
    // prefix. Both axes lock their unit and snap mixed units to the dominant one.
    private static GraphAreaSettings BuildCurvePlot(InstrumentDescriptor d)
    {
        // Channel selection examples: with channels in V then A, X is the V channel and Y the A
        // one. With a single channel, ch1 falls back to ch0, so both axes show it. With none, both
        // are null and the labels become "X" and "Y". An instrument whose first channel is in A
        // plots that channel on both axes.
        var ch0 = d.Channels.Count > 0 ? d.Channels[0] : null;
        // Prefer a current (A) channel for Y; fall back to the second channel.
        var ch1 = PickCurrentChannel(d) ?? (d.Channels.Count > 1 ? d.Channels[1] : ch0);

        double xMultiplier = 1.0;
        // The 1000 multiplier is chosen together with the locked "m" prefix below, so a current
        // axis is scaled and labelled in milli units. Any other unit, or a null channel, keeps 1.0
        // and no prefix.
        double yMultiplier = ch1?.Unit == "A" ? 1000.0 : 1.0;

        var xU = ch0?.Unit ?? "";
        var yU = ch1?.Unit ?? "";
        var yLockedPrefix = ch1?.Unit == "A" ? "m" : "";

        var x = new GraphAxisSettings
        {
            Label = AxisLabelFormatter.Format(ch0?.DisplayName ?? "X", xU, xMultiplier),
            BaseUnit = xU,
            UnitMode = UnitMode.Locked, LockedPrefix = "",
            MajorDivisions = 5, MinorPerMajor = 5,
            ZeroAtOrigin = true,
            SnapMixedToDominant = true,
            IncludeZero = true,
            RangeMode = RangeMode.Auto,
        };
        var y = new GraphAxisSettings
        {
            Label = AxisLabelFormatter.Format(ch1?.DisplayName ?? "Y", yU, yMultiplier),
            BaseUnit = yU,
            UnitMode = UnitMode.Locked, LockedPrefix = yLockedPrefix,
            MajorDivisions = 5, MinorPerMajor = 5,
            ZeroAtOrigin = true,
            SnapMixedToDominant = true,
            IncludeZero = true,
            RangeMode = RangeMode.Auto,
        };

        return new GraphAreaSettings(
            XAxis: x, YAxis: y,
            ShowTitleBox: true,
            GraphKeysMode: 0, InfoDisplayMode: 0,
            // Curve plot has no overview axis.
            OverviewYAxis: null, OverviewShowZoomButtons: true);
    }

    private static ChannelDef? PickCurrentChannel(InstrumentDescriptor d)
    {
        // Only a unit string exactly equal to "A" counts, and the first match in channel order
        // wins.
        foreach (var ch in d.Channels)
            if (ch.Unit == "A") return ch;
        return null;
    }

    private static string AxisLabelFor(ChannelDef? ch, string fallback)
        => ch is null ? fallback : ch.DisplayName;
}
