/*
 * Computes graph bottom and right margins from the text size multiplier and the key display mode.
 * The bottom margin must fit a row of tick labels, a gap and the axis title. When a legend sits
 * underneath, a row of key squares with gaps above and below is added.
 */
namespace WELVALIX.Core.UI;

using System;

/// <summary>
/// Shared vertical layout math for interactive graphs.
///
/// Font sizes use a 1.3× gain on the base sizes.
/// </summary>
public static class GraphLayoutHelper
{
    public const double TickFontBase = 11.0;
    public const double AxisLabelFontBase = 12.0;
    public const double KeyFontBase = 9.0;
    public const double SquareSizeBase = 8.0;
    public const double TickToTitleGap = 8.0;
    public const double TitleToLegendGap = 4.0;
    public const double LegendBottomGap = 4.0;

    public static double CalculateExtraBottom(double textSizeMultiplier)
    {
        double keyFont = KeyFontBase * textSizeMultiplier * 1.3;
        // The key square is never smaller than the key font height. At multiplier 1.36 the key
        // font is 9 × 1.36 × 1.3 ≈ 15.9, which beats 8 × 1.36 ≈ 10.9, so the legend row adds about
        // 23.9.
        double squareSize = Math.Max(SquareSizeBase * textSizeMultiplier, keyFont);
        return TitleToLegendGap + squareSize + LegendBottomGap;
    }

    public static double CalculateTotalBottomMargin(double marginBottom, double textSizeMultiplier, bool legendVisible)
    {
        double tickFont = TickFontBase * textSizeMultiplier * 1.3;
        double axisFont = AxisLabelFontBase * textSizeMultiplier * 1.3;
        // Example at multiplier 1.0: 14.3 + 8 + 15.6 = 37.9, so a smaller caller-supplied margin
        // is raised to 37.9 before any legend row is added.
        double required = tickFont + TickToTitleGap + axisFont;
        double effectiveMargin = Math.Max(marginBottom, required);

        if (legendVisible)
            effectiveMargin += CalculateExtraBottom(textSizeMultiplier);

        return effectiveMargin;
    }

    public static bool IsMarginBottomSufficient(double marginBottom, double textSizeMultiplier)
    {
        // This uses the same required height as CalculateTotalBottomMargin, so it returns true
        // exactly when that method would keep the margin unraised. The two formulas must change
        // together.
        double tickFont = TickFontBase * textSizeMultiplier * 1.3;
        double axisFont = AxisLabelFontBase * textSizeMultiplier * 1.3;
        double required = tickFont + TickToTitleGap + axisFont;
        return marginBottom >= required;
    }

    /// <summary>Extra bottom margin for graph keys mode 1; zero for every other mode.</summary>
    public static double CalculateExtraBottomForMode(int graphKeysMode, double textSizeMultiplier)
    {
        // Mode 1 is the only mode that reserves space below the graph. Mode 2 widens the right
        // margin in CalculateExtraRightForMode instead.
        if (graphKeysMode != 1)
            return 0;
        return CalculateExtraBottom(textSizeMultiplier);
    }

    /// <summary>Right margin for graph keys mode 2 is at least 70; other modes keep the base margin.</summary>
    public static double CalculateExtraRightForMode(int graphKeysMode, double baseMarginRight)
    {
        if (graphKeysMode != 2)
            return baseMarginRight;
        const double minimumMarginRight = 70.0;
        return Math.Max(baseMarginRight, minimumMarginRight);
    }
}
