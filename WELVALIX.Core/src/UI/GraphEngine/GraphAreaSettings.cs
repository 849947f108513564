/*
 * Defines init-only records carrying what the chart engine needs for one graph area: per-axis
 * ranging, tick layout, units and labelling, plus area-level switches. As records, two settings
 * are equal when all their values match, and variants can be made with a with-expression without
 * changing the original. The defaults describe an auto-ranged, auto-unit axis of five major
 * divisions with five minor ticks each, including zero and placing it at the origin.
 */
namespace WELVALIX.Core.UI.GraphEngine;

public sealed record GraphAxisSettings
{
    public string Label { get; init; } = "";
    public string BaseUnit { get; init; } = "";
    public UnitMode UnitMode { get; init; } = UnitMode.Auto;
    /// <summary>
    /// Prefix pinned when <see cref="UnitMode"/> is Locked.
    /// </summary>
    public string LockedPrefix { get; init; } = "";
    public RangeMode RangeMode { get; init; } = RangeMode.Auto;
    /// <summary>
    /// The factory sets FixedMin and FixedMax together with RangeMode.Fixed, for example -2 and 2
    /// on the overview axis. Left unset, both stay 0.
    /// </summary>
    public double FixedMin { get; init; }
    public double FixedMax { get; init; }
    /// <summary>
    /// Full-scale value of the instrument, in its own units.
    /// </summary>
    public double FullScale { get; init; }
    public int MajorDivisions { get; init; } = 5;
    public int MinorPerMajor { get; init; } = 5;
    public bool ZeroAtOrigin { get; init; } = true;
    /// <summary>
    /// When the data mixes units, snap the locked prefix to the dominant unit.
    /// Off by default.
    /// </summary>
    public bool SnapMixedToDominant { get; init; }
    /// <summary>
    /// Include 0 in the visible span.
    /// </summary>
    public bool IncludeZero { get; init; } = true;
    /// <summary>
    /// Render only the tick labeled "0" and suppress every other tick label.
    /// Used by dummy overview axes.
    /// </summary>
    public bool ShowOnlyZeroLabel { get; init; }
}

/// <summary>Settings of a graph area and its axes.</summary>
/// <param name="OverviewYAxis">Overview / secondary Y axis config; null when there is none.</param>
/// <param name="OverviewShowZoomButtons">Whether the overview's zoom buttons are visible.</param>
public sealed record GraphAreaSettings(
    GraphAxisSettings XAxis,
    GraphAxisSettings YAxis,
    bool ShowTitleBox,
    int GraphKeysMode,
    int InfoDisplayMode,
    GraphAxisSettings? OverviewYAxis = null,
    bool OverviewShowZoomButtons = true);
