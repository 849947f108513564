/*
 * Holds one graph axis's settings and the math that uses them. Normalize and ValueAt map between
 * axis values and 0–1 positions on a linear or log scale. NiceStep picks a tick spacing for the
 * axis type, and FormatTick and its helpers render tick labels. Types without their own branch,
 * such as Phase in the mappings and Time in NiceStep, fall to the linear case.
 */
using System;
using System.Globalization;

namespace WELVALIX.Core.UI.GraphEngine;

public class AxisConfig
{
    public string Label { get; set; } = "";
    public string BaseUnit { get; set; } = "";
    public AxisType Type { get; set; }
    public UnitMode UnitMode { get; set; }
    /// <summary>
    /// Read only when UnitMode is Locked, in the default branch of FormatTick.
    /// </summary>
    public string LockedPrefix { get; set; } = "";

    public int MajorDivisions { get; set; } = 5;
    public int MinorDivisions { get; set; } = 4;
    public bool IncludeZero { get; set; } = true;
    public bool PhaseUnwrap { get; set; }
    public RangeMode RangeMode { get; set; }
    public double FixedMin { get; set; }
    public double FixedMax { get; set; } = 1;
    public double FullScale { get; set; }
    /// <summary>
    /// The log mapping raises values, min and max to this floor, so Log10 never receives zero or a
    /// negative number.
    /// </summary>
    public double LogFloor { get; set; } = 1e-10;
    public string CursorFormat { get; set; } = "F3";
    public string CursorAutoUnit { get; set; } = "";

    /// Normalize a value to 0–1 range for vertical positioning.
    public double Normalize(double value, double min, double max)
    {
        switch (Type)
        {
            case AxisType.Logarithmic:
            {
                value = Math.Max(value, LogFloor);
                double logMin = Math.Log10(Math.Max(min, LogFloor));
                double logRange = Math.Log10(Math.Max(max, LogFloor)) - logMin;
                // A flat range maps to the middle; otherwise, min 1, max 1000 and value 10 give
                // 1/3.
                if (Math.Abs(logRange) < 1e-15) return 0.5;
                return (Math.Log10(value) - logMin) / logRange;
            }
            case AxisType.Linear:
            case AxisType.Phase:
            default:
            {
                double range = max - min;
                // The result is not clamped: with min -5 and max 5, a value of 0 gives 0.5 and 10
                // gives 1.5.
                if (Math.Abs(range) < 1e-15) return 0.5;
                return (value - min) / range;
            }
        }
    }

    /// Convert a 0–1 normalized position back to an axis value.
    public double ValueAt(double normalized, double min, double max)
    {
        switch (Type)
        {
            case AxisType.Logarithmic:
            {
                double logMin = Math.Log10(Math.Max(min, LogFloor));
                double logMax = Math.Log10(Math.Max(max, LogFloor));
                // This is the inverse of Normalize: 1/3 between 1 and 1000 gives 10, and a flat
                // range returns the floored min.
                return Math.Pow(10, logMin + normalized * (logMax - logMin));
            }
            case AxisType.Linear:
            case AxisType.Phase:
            default:
                return min + normalized * (max - min);
        }
    }

    /// Nice step for tick spacing based on visible data range.
    public double NiceStep(double dataRange, int divisions)
    {
        // Zero or negative division counts fall back to 5.
        if (divisions <= 0) divisions = 5;
        double rawStep = Math.Abs(dataRange) / divisions;

        switch (Type)
        {
            case AxisType.Logarithmic:
                // Returns the largest power of ten not above the raw step, and at least 1: a range
                // of 3000 over 5 divisions gives a raw step of 600 and a step of 100, and a zero
                // range also gives 1.
                return Math.Max(1, Math.Pow(10, Math.Floor(Math.Log10(rawStep))));
            case AxisType.Phase:
                // Steps are in degrees: a raw step of 40 becomes 45.
                if (rawStep > 60) return 90;
                if (rawStep > 30) return 45;
                if (rawStep > 10) return 30;
                return 15;
            case AxisType.Decibel:
                // A raw step of 8 becomes 10.
                if (rawStep > 15) return 20;
                if (rawStep > 7) return 10;
                if (rawStep > 3) return 5;
                return 2;
            case AxisType.Linear:
            default:
                return NiceStepLinear(rawStep);
        }
    }

    private static double NiceStepLinear(double rawStep)
    {
        if (rawStep <= 0) return 1;

        // Splits the raw step into a power of ten and a mantissa from 1 up to 10. For 0.0036 that
        // gives 0.001 and 3.6, which rounds up to 4 for a step of 0.004. For 12 it gives 10 and
        // 1.2, which becomes 12.5.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawStep)));
        double normalized = rawStep / magnitude;

        // Smallest mantissa from the set that is at least the normalized raw step.
        foreach (double nice in new[] { 1, 1.125, 1.25, 1.4, 1.5, 2, 2.5, 3, 4, 5, 7, 8, 10 })
        {
            if (nice >= normalized)
                return nice * magnitude;
        }
        return 10 * magnitude;
    }

    /// Format a tick value with appropriate unit prefix.
    /// LOCKED: scale by the fixed multiplier for LockedPrefix.
    /// AUTO: scale by the SI prefix multiplier chosen for this value.
    public string FormatTick(double value)
    {
        var inv = CultureInfo.InvariantCulture;

        switch (Type)
        {
            case AxisType.Phase:
                return FormattableString.Invariant($"{value:F0}°");
            case AxisType.Decibel:
                return FormattableString.Invariant($"{value:F1}");
            case AxisType.Logarithmic:
                return FormatAutoUnit(value, BaseUnit);
            case AxisType.Time:
                return FormatTimeValue(value);
            default:
            {
                // Only the multiplier is applied; the label carries the scaled number with no
                // prefix text.
                double multiplier = UnitMode == UnitMode.Locked
                    ? GraphAxisHelper.MultiplierForPrefix(LockedPrefix)
                    : GraphAxisHelper.AutoSIPrefix(value).multiplier;
                double scaled = value * multiplier;
                // Large or tiny scaled values use four significant digits, so 25000 gives
                // "2.5E+04"; all other values get one decimal, so 42 gives "42.0".
                if (Math.Abs(scaled) >= 1000 || (Math.Abs(scaled) < 0.01 && scaled != 0))
                    return scaled.ToString("G4", inv);
                return scaled.ToString("F1", inv);
            }
        }
    }

    /// Per-axis auto-unit formatter. Picks the SI prefix (G, M, k, none, m, µ, n, p, f)
    /// that brings the mantissa into [1, 1000), falling back to exponent notation for
    /// tiny values. Whole mantissas are rendered without decimals, others with 2.
    public static string FormatAutoUnit(double value, string baseUnit)
    {
        double abs = Math.Abs(value);
        // Near-zero values print as 0, and TrimEnd drops the trailing space when the unit is
        // empty.
        if (abs < 1e-20) return ("0 " + baseUnit).TrimEnd();
        // With unit "Hz", 20000 gives "20 kHz" and 1500 gives "1.50 kHz".
        if (abs >= 1e9) return Mantissa(value / 1e9) + " G" + baseUnit;
        if (abs >= 1e6) return Mantissa(value / 1e6) + " M" + baseUnit;
        if (abs >= 1e3) return Mantissa(value / 1e3) + " k" + baseUnit;
        if (abs >= 1) return Mantissa(value) + " " + baseUnit;
        if (abs >= 1e-3) return Mantissa(value * 1e3) + " m" + baseUnit;
        if (abs >= 1e-6) return Mantissa(value * 1e6) + " µ" + baseUnit;
        if (abs >= 1e-9) return Mantissa(value * 1e9) + " n" + baseUnit;
        if (abs >= 1e-12) return Mantissa(value * 1e12) + " p" + baseUnit;
        if (abs >= 1e-15) return Mantissa(value * 1e15) + " f" + baseUnit;
        // Values below the femto range use exponent notation with two decimals.
        return FormattableString.Invariant($"{value:E2} {baseUnit}");
    }

    private static string Mantissa(double scaled)
    {
        // The 1e-9 tolerance lets 2.9999999999 print as "3".
        if (Math.Abs(scaled - Math.Round(scaled)) < 1e-9)
            return scaled.ToString("F0", CultureInfo.InvariantCulture);
        return scaled.ToString("F2", CultureInfo.InvariantCulture);
    }

    private static string FormatTimeValue(double seconds)
    {
        double abs = Math.Abs(seconds);
        // 90 gives "1.5 min" and 0.0025 gives "2.50 ms"; anything under 1 µs, including 0, is
        // shown in whole nanoseconds.
        if (abs >= 60) return FormattableString.Invariant($"{seconds / 60:F1} min");
        if (abs >= 1) return FormattableString.Invariant($"{seconds:F2} s");
        if (abs >= 1e-3) return FormattableString.Invariant($"{seconds * 1e3:F2} ms");
        if (abs >= 1e-6) return FormattableString.Invariant($"{seconds * 1e6:F1} µs");
        return FormattableString.Invariant($"{seconds * 1e9:F0} ns");
    }

    /// <summary>
    /// MemberwiseClone copies every property value into a new instance.
    /// </summary>
    public AxisConfig Clone() => (AxisConfig)MemberwiseClone();
}
