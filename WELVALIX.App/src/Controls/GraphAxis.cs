/*
 * Holds one graph axis's settings and turns accumulated sample values into a displayed range, an
 * SI prefix, tick values, pixel positions and label text. Callers clear the data with
 * ResetDataRange, feed samples through ExpandRange, then call Recalculate, which sets Min and Max
 * from Fixed, Symmetrical or automatic rules and updates ActivePrefix and ActiveMultiplier.
 * Everything after that reads Min, Max, AxisType and LogFloor. Normalize and Denormalize convert
 * between physical values and the 0..1 axis fraction for linear, one-sided decade and zero-centred
 * decade scales. PixelYFor turns that fraction into a y coordinate, and MajorTickValues and
 * ValueAt supply tick values for FormatTick to label.
 */
using System.Globalization;
using WELVALIX.Core.UI;
using WELVALIX.Core.UI.Cursors;
using WELVALIX.Core.UI.GraphEngine;

namespace WELVALIX.App.Controls;

/// <summary>
/// Runtime axis state: label, range, scaling, data accumulation, tick calc.
/// </summary>
public sealed class GraphAxis
{
    public string Label { get; set; } = "";

    /// <summary>
    /// Base unit without prefix. When non-empty the active SI prefix is combined
    /// with it to produce a fully-annotated <see cref="ResolvedLabel"/>.
    /// Examples: "V" — "A" — "Ω" — "W" — "M/s".
    /// Leave empty for dimensionless axes.
    /// </summary>
    public string BaseUnit { get; set; } = "";

    public UnitMode UnitMode { get; set; }
    public string LockedPrefix { get; set; } = "";
    public AxisType AxisType { get; set; }
    public RangeMode RangeMode { get; set; }
    public double FixedMin { get; set; }
    public double FixedMax { get; set; }
    public double FullScale { get; set; }
    public bool PositiveOnly { get; set; }
    public bool NegativeOnly { get; set; }
    public bool ForceCentre { get; set; }
    /// <summary>
    /// Smallest magnitude the decade scales resolve: smaller magnitudes are clamped to it or drawn
    /// on the zero line, and with no data it becomes the lower decade bound.
    /// </summary>
    public double LogFloor { get; set; } = 1e-10;
    public bool InvertDisplay { get; set; }
    public int MajorDivisions { get; set; } = 5;
    public int MinorPerMajor { get; set; } = 5;
    public bool IncludeZero { get; set; } = true;
    public bool ZeroAtOrigin { get; set; } = true;
    public bool SnapMixedToDominant { get; set; }

    /// <summary>
    /// When set, only the zero tick is labelled.
    /// </summary>
    public bool ShowOnlyZeroLabel { get; set; }

    // Resolved display info (read by renderer)
    public string ResolvedLabel => !string.IsNullOrEmpty(BaseUnit)
        ? $"{Label} ({ActivePrefix}{BaseUnit})"
        : Label;

    // Computed range
    public double Min { get; private set; }
    public double Max { get; private set; }
    /// <summary>
    /// With Label "Current", BaseUnit "A" and prefix "m", ResolvedLabel reads "Current (mA)".
    /// </summary>
    public string ActivePrefix { get; private set; } = "";
    public double ActiveMultiplier { get; private set; } = 1.0;

    /// <summary>
    /// MaxValue and MinValue mean "no data yet"; Recalculate tests for them exactly, so an axis
    /// with no samples falls back to default bounds instead of these extremes.
    /// </summary>
    private double _dataMin = double.MaxValue;
    private double _dataMax = double.MinValue;

    // --- Data accumulation ---

    public void ResetDataRange()
    {
        _dataMin = double.MaxValue;
        _dataMax = double.MinValue;
    }

    public void ExpandRange(double value)
    {
        // NaN fails both comparisons, so it never changes the accumulated range.
        if (value < _dataMin) _dataMin = value;
        if (value > _dataMax) _dataMax = value;
    }

    public void ExpandRange(double[] values)
    {
        foreach (var v in values) ExpandRange(v);
    }

    /// <summary>Recalculate Min/Max and prefix from accumulated data and settings.</summary>
    public void Recalculate()
    {
        // A zero-width fixed setting is widened for non-negative values, so FixedMin = FixedMax =
        // 3 gives 3..4 and later scaling has a non-zero span.
        if (RangeMode == RangeMode.Fixed)
        {
            Min = FixedMin;
            Max = FixedMax;
            if (Min == Max)
            {
                if (Min >= 0) Max = Min + 1.0;
                else Min = Max - 1.0;
            }
            UpdateActivePrefix();
            return;
        }

        if (RangeMode == RangeMode.FullScale)
        {
            // Ignores the data: FullScale -2 gives -2..2, and 0 falls back to -1..1.
            var fs = System.Math.Abs(FullScale);
            if (fs == 0) fs = 1.0;
            Min = -fs;
            Max = fs;
            UpdateActivePrefix();
            return;
        }

        // Auto mode
        double lo, hi;

        // Both decade types use data magnitudes, so signs are dropped: samples -5 and 2 become 5
        // and 2, are swapped into order, and give bounds 1..10.
        if (AxisType == AxisType.Logarithmic || AxisType == AxisType.SymmetricLogarithmic)
        {
            // True log10 decades: decade-aligned bounds around the data magnitudes
            var posMin = _dataMin == double.MaxValue ? LogFloor : System.Math.Max(System.Math.Abs(_dataMin), LogFloor);
            var posMax = _dataMax == double.MinValue ? 1.0 : System.Math.Max(System.Math.Abs(_dataMax), LogFloor);
            if (posMin > posMax) (posMin, posMax) = (posMax, posMin);
            if (posMin <= 0) posMin = LogFloor;
            if (posMax <= posMin) posMax = posMin * 10;

            // Bounds widen to whole decades: data 0.003..250 gives floor(-2.52) = -3 and
            // ceil(2.40) = 3, so 0.001..1000; with the default LogFloor and no data the range is
            // 1e-10..1.
            var decadeMin = System.Math.Floor(System.Math.Log10(posMin));
            var decadeMax = System.Math.Ceiling(System.Math.Log10(posMax));
            // Data on a single exact power, such as 100..100, gives equal decade bounds, so one
            // decade is added and the range becomes 100..1000.
            if (decadeMin == decadeMax) decadeMax = decadeMin + 1.0;
            Min = System.Math.Pow(10, decadeMin);
            Max = System.Math.Pow(10, decadeMax);
            // Returns before UpdateActivePrefix, so ActivePrefix and ActiveMultiplier keep their
            // last values; FormatTick does not use them for decade axes.
            return;
        }
        else
        {
            // Missing data reads as 0 on either side, which leads to the 0..1 default below.
            lo = _dataMin == double.MaxValue ? 0 : _dataMin;
            hi = _dataMax == double.MinValue ? 0 : _dataMax;

            // Unidirectional constraints
            if (PositiveOnly && lo < 0) lo = 0;
            if (NegativeOnly && hi > 0) hi = 0;
            // Makes the range symmetric about zero around the larger magnitude: -3 and 8 become
            // -8..8.
            if (ForceCentre)
            {
                var m = System.Math.Max(System.Math.Abs(lo), System.Math.Abs(hi));
                if (m == 0) m = 1;
                lo = -m;
                hi = m;
            }

            // Dual-axis: if both sides exist but one is small, snap to zero-fit
            if (lo < 0 && hi > 0)
            {
                // A side smaller than 5% of the other is dropped to zero: -100 and 3 give -100..0,
                // because 3 < 5.
                if (hi < System.Math.Abs(lo) * 0.05) hi = 0;
                else if (System.Math.Abs(lo) < hi * 0.05) lo = 0;
            }

            // IncludeZero: ensure zero is always within bounds
            if (ZeroAtOrigin || IncludeZero)
            {
                // Pulls zero inside the range, so data 20..50 becomes 0..50.
                if (lo > 0) lo = 0;
                if (hi < 0) hi = 0;
            }

            // Zero-aligned nice limits: each non-zero side scaled independently.
            if (lo < 0) lo = -GraphAxisHelper.NiceAxisLimit(System.Math.Abs(lo), MajorDivisions);
            if (hi > 0) hi = GraphAxisHelper.NiceAxisLimit(hi, MajorDivisions);

            // All-zero or absent data leaves both bounds at zero, which becomes 0..1.
            if (lo == 0 && hi == 0) hi = 1;

            // Puts zero at Min, the normalized 0 edge, and lets Max carry the sign: negative-only
            // data with lo = -50 gives Min 0 and Max -50, so Normalize(-25) = -25 / -50 = 0.5.
            if (ZeroAtOrigin)
            {
                if (lo < 0 && hi <= 0) { Min = 0; Max = lo; }
                else if (hi > 0 && lo >= 0) { Min = 0; Max = hi; }
                else if (SnapMixedToDominant)
                {
                    // Keeps only the larger side: lo -20 and hi 60 give 0..60, and Normalize(-20)
                    // = -0.33 falls outside the 0..1 band.
                    if (System.Math.Abs(hi) >= System.Math.Abs(lo)) { Min = 0; Max = hi; }
                    else { Min = 0; Max = lo; }
                }
                else
                {
                    // Without snapping, the range spans both signs and zero lies inside it rather
                    // than at the edge.
                    Min = lo;
                    Max = hi;
                }
            }
            else
            {
                Min = lo;
                Max = hi;
            }
        }

        UpdateActivePrefix();
    }

    private void UpdateActivePrefix()
    {
        // Locked mode uses the configured prefix whatever the range; otherwise AutoSIPrefix judges
        // the larger magnitude, so -800..20 is judged by 800.
        if (UnitMode == UnitMode.Locked)
        {
            ActivePrefix = LockedPrefix;
            ActiveMultiplier = GraphAxisHelper.MultiplierForPrefix(LockedPrefix);
            return;
        }
        var (prefix, mult) = GraphAxisHelper.AutoSIPrefix(System.Math.Max(System.Math.Abs(Min), System.Math.Abs(Max)));
        ActivePrefix = prefix;
        ActiveMultiplier = mult;
    }

    // --- Tick values ---

    public List<double> MajorTickValues()
    {
        var ticks = new List<double>();

        bool isDecadeAxis = AxisType == AxisType.SymmetricLogarithmic;
        bool isLogAxis = AxisType == AxisType.Logarithmic;

        // Only decade axes get explicit major ticks; linear axes get an empty list.
        if (!isDecadeAxis && !isLogAxis) return ticks;

        var absMax = System.Math.Max(System.Math.Abs(Min), System.Math.Abs(Max));
        double log10Floor = System.Math.Log10(LogFloor);
        double log10Max = System.Math.Log10(System.Math.Max(absMax, LogFloor));

        // These bounds serve only the zero-centred branch, which always starts at the LogFloor
        // decade, whatever Min is.
        int decadeMin = (int)System.Math.Floor(log10Floor);
        int decadeMax = (int)System.Math.Ceiling(log10Max);

        if (isDecadeAxis)
        {
            // Zero plus a ± pair per decade, unsorted: with LogFloor 1e-10 and a largest magnitude
            // of 1000, decades -10..3 give 29 values.
            ticks.Add(0);
            for (int d = decadeMin; d <= decadeMax; d++)
            {
                ticks.Add(-System.Math.Pow(10, d));
                ticks.Add(System.Math.Pow(10, d));
            }
        }
        else
        {
            // Regular log axis: only positive or negative side based on range
            double log10Min = System.Math.Log10(System.Math.Max(System.Math.Abs(Min), LogFloor));
            double log10HiBound = System.Math.Log10(System.Math.Max(System.Math.Abs(Max), LogFloor));
            // One-sided ticks take the sign of Max: Min 0.001 and Max 1000 give 0.001, 0.01 …
            // 1000, which is seven ticks.
            double sign = Max < 0 ? -1 : 1;
            int startDecade = (int)System.Math.Floor(log10Min);
            int endDecade = (int)System.Math.Ceiling(log10HiBound);
            for (int d = startDecade; d <= endDecade; d++)
            {
                ticks.Add(sign * System.Math.Pow(10, d));
            }
        }
        return ticks;
    }

    // --- Coordinate mapping ---

    public double PixelYFor(double value, double gy, double gh)
    {
        return PixelYForNormalized(Normalize(value), gy, gh);
    }

    public double PixelYForNormalized(double norm, double gy, double gh)
    {
        // gy is the top and gh the height of the plot area; norm 0 is normally the bottom, so gy
        // 10, gh 200 and norm 0.25 give 160, or 60 with InvertDisplay.
        return InvertDisplay ? gy + norm * gh : gy + gh - norm * gh;
    }

    /// <summary>Normalize a physical value to 0..1, accounting for scale type.</summary>
    public double Normalize(double value)
    {
        // Zero sits at 0.5 and each half runs logarithmically out to the largest magnitude. The +1
        // reserves one decade between zero and LogFloor: with LogFloor 1e-10 and absMax 1000 the
        // range is 14, so 1e-10 maps to about 0.536 and -1 maps to 0.5 - 0.5 × 11/14 ≈ 0.107.
        if (AxisType == AxisType.SymmetricLogarithmic)
        {
            double absMax = System.Math.Max(System.Math.Abs(Min), System.Math.Abs(Max));
            if (absMax <= LogFloor) return 0.5;
            double absValue = System.Math.Abs(value);
            if (absValue < LogFloor) return 0.5;
            double log10Range = System.Math.Log10(absMax / LogFloor) + 1;
            double frac = (System.Math.Log10(absValue / LogFloor) + 1) / log10Range;
            return value >= 0 ? 0.5 + 0.5 * frac : 0.5 - 0.5 * frac;
        }
        if (AxisType == AxisType.Logarithmic)
        {
            // Drops the sign and clamps tiny magnitudes to LogFloor; with Min 0.001 and Max 1000,
            // value 1 gives (0 + 3) / 6 = 0.5.
            value = System.Math.Max(System.Math.Abs(value), LogFloor);
            double log10Min = System.Math.Log10(System.Math.Max(System.Math.Abs(Min), LogFloor));
            double log10Max = System.Math.Log10(System.Math.Max(System.Math.Abs(Max), LogFloor));
            double log10Range = log10Max - log10Min;
            if (System.Math.Abs(log10Range) < 1e-15) return 0.5;
            return (System.Math.Log10(value) - log10Min) / log10Range;
        }

        // Linear: simple proportional
        double range = Max - Min;
        // Zero-width ranges map everything to the middle; results are not clamped, so values
        // outside Min..Max go below 0 or above 1.
        if (System.Math.Abs(range) < 1e-15) return 0.5;
        return (value - Min) / range;
    }

    /// <summary>Inverse of Normalize: normalized value (0..1) back to physical value.</summary>
    public double Denormalize(double normalized)
    {
        // Undoes Normalize: 0.536 with LogFloor 1e-10 and absMax 1000 gives frac ≈ 0.071, logPos
        // 1, and 10^0 × 1e-10 = 1e-10; points within 1e-9 of 0.5 return exactly 0.
        if (AxisType == AxisType.SymmetricLogarithmic)
        {
            double absMax = System.Math.Max(System.Math.Abs(Min), System.Math.Abs(Max));
            if (absMax <= LogFloor) return 0;
            double log10Range = System.Math.Log10(absMax / LogFloor) + 1;
            double frac = System.Math.Abs(normalized - 0.5) * 2.0;
            if (frac < 1e-9) return 0;
            double logPos = frac * log10Range;
            double physPos = System.Math.Pow(10, logPos - 1) * LogFloor;
            return normalized >= 0.5 ? physPos : -physPos;
        }
        if (AxisType == AxisType.Logarithmic)
        {
            // The result is a power of ten, so it is always positive, even when Max is negative.
            double log10Min = System.Math.Log10(System.Math.Max(System.Math.Abs(Min), LogFloor));
            double log10Max = System.Math.Log10(System.Math.Max(System.Math.Abs(Max), LogFloor));
            return System.Math.Pow(10, log10Min + normalized * (log10Max - log10Min));
        }
        return Min + normalized * (Max - Min);
    }

    /// <summary>Value at a given division index (including min and max).</summary>
    public double ValueAt(int division)
    {
        // For decade zero-centered axes, divisions are evenly spaced normalized
        // from 0 (bottom) to 1 (top), with 0.5 = zero-crossing.
        if (AxisType == AxisType.SymmetricLogarithmic)
        {
            // Divisions are equal steps of the normalized scale, so with MajorDivisions 4 the
            // middle index 2 lands on 0.5 and returns 0.
            double normalized = division / (double)MajorDivisions;
            return Denormalize(normalized);
        }
        if (AxisType == AxisType.Logarithmic)
        {
            double log10Min = System.Math.Log10(System.Math.Max(System.Math.Abs(Min), LogFloor));
            double log10Max = System.Math.Log10(System.Math.Max(System.Math.Abs(Max), LogFloor));
            // Steps are equal in log10 rather than whole decades: 0.001..1000 with 5 divisions
            // gives exponents -3, -1.8, -0.6, 0.6, 1.8 and 3.
            double log10Val = log10Min + division * (log10Max - log10Min) / MajorDivisions;
            return System.Math.Pow(10, log10Val);
        }
        // Min 0, Max 10 and 5 divisions give 0, 2, 4, 6, 8, 10.
        return Min + division * (Max - Min) / MajorDivisions;
    }

    // --- Formatting ---

    /// <summary>
    /// Optional override for tick-label text. When set, replaces the default
    /// SI-prefix + base-unit formatting completely; the returned string is
    /// drawn verbatim.
    /// </summary>
    public Func<double, string>? CustomTickFormatter { get; set; }

    public string FormatTick(double value)
    {
        // A custom formatter bypasses all unit and prefix handling, including the decade branch.
        if (CustomTickFormatter != null) return CustomTickFormatter(value);
        // For log axes the tick value IS the true log10 decade — format it with
        // the proper unit directly, bypassing the scaled ActiveMultiplier path.
        if (AxisType == AxisType.Logarithmic || AxisType == AxisType.SymmetricLogarithmic)
            return AxisConfig.FormatAutoUnit(value, BaseUnit);

        // Scales the raw value into the active prefix: 0.0025 with multiplier 1000 displays as 2.5
        // and is printed with F1.
        var display = value * ActiveMultiplier;
        var absDisplay = System.Math.Abs(display);
        // This check runs before any rounding, so tiny values of either sign print as "0" with no
        // minus sign.
        if (absDisplay < 1e-15) return "0";

        // The invariant culture keeps a dot as the decimal separator whatever the user's locale.
        var ci = CultureInfo.InvariantCulture;
        const double E = 1e-9; // tolerance for near-integer detection

        // Near-integer: drop trailing decimals entirely (0.00 → 0, 1.00 → 1, 2.99 → 3)
        if (System.Math.Abs(display - System.Math.Round(display)) < E)
            return display.ToString("F0", ci);

        // Non-integer readouts:
        //  – large values  (≥ 100): no decimals
        //  – mid values    (≥ 10 or ≥ 1): 1 decimal  (3.08 → 3.1, 12.745 → 12.7)
        //  – small values  (≥ 0.1):   2 decimals  (0.21, 0.15)
        //  – very small    (≥ 0.01):  3 decimals
        //  – tiny          (< 0.01):  G3 scientific
        if (absDisplay >= 100) return display.ToString("F0", ci);
        if (absDisplay >= 10)  return display.ToString("F1", ci);
        if (absDisplay >= 1)   return display.ToString("F1", ci);
        if (absDisplay >= 0.1) return display.ToString("F2", ci);
        if (absDisplay >= 0.01) return display.ToString("F3", ci);
        return display.ToString("G3", ci);
    }

    /// <summary>
    /// Axis-aware cursor readout: formats the value using this axis's
    /// <see cref="AxisType"/>, <see cref="BaseUnit"/> and unit mode.
    /// </summary>
    public string FormatTickWithUnit(double value)
        => CursorReadoutFormatter.Format(
            value,
            AxisType,
            BaseUnit,
            UnitMode,
            LockedPrefix);

    /// <summary>
    /// Produces the same text as FormatTickWithUnit, because both pass the value and this axis's
    /// type, unit and prefix settings to CursorReadoutFormatter.
    /// </summary>
    public string FormatCursorTick(double value)
    {
        return CursorReadoutFormatter.Format(value, AxisType, BaseUnit, UnitMode, LockedPrefix);
    }
}
