/*
 * Mode matching is exact and case-sensitive, so "autopeaks" or a null mode still returns the
 * polarity unchanged.
 */
namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Decides the text of the "Active" polarity label under the chart.
/// In "AutoPeaks" mode the label stays empty; in every other mode it shows the
/// selected polarity.
/// </summary>
public static class PolarityActivePublishPolicy
{
    public static string Active(string modeStr, string polarity)
    {
        if (modeStr != "AutoPeaks")
            return polarity;
        return "";
    }
}
