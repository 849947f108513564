/*
 * Turns an available row width into the Description column width by subtracting one shared
 * reserve, with a fixed minimum so the column never collapses.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace WELVALIX.App.Welvalix;

/// <summary>
/// Single-source registry-row width: the header
/// CheckBox+#+Status reserve (408) must live in ONE place that every row part
/// reads, instead of being merged into each of Description/Device/Result/
/// Report/Failure (where any one edit silently desyncs the columns).
/// </summary>
public sealed class DescriptionColumnWidthConverter : IValueConverter
{
    public static readonly DescriptionColumnWidthConverter Instance = new();

    private const double Reserved = 408; // toggle 52 + # 32 + Status 160 + paddings/margins
    // Readable width floor.
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Width 1000 gives 592; width 500 gives 220, because 92 is below the floor; a non-double,
        // zero or negative value also gives 220.
        return value is double d && d > 0 ? Math.Max(220, d - Reserved) : 220d;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
