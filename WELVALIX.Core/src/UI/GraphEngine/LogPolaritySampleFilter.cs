/*
 * Builds new time and value arrays that hold only the samples of one sign, and leaves the source
 * arrays unchanged.
 */
using System.Collections.Generic;

namespace WELVALIX.Core.UI.GraphEngine;

/// <summary>
/// Per-sample polarity filter for log charts.
///
/// <para>A polarity other than "Positive" or "Negative" passes every sample through
/// untouched — callers use this as the "no filter, both polarities shown" path.</para>
///
/// <para>The Negative branch keeps negative samples and negates them so they are shown
/// as positive values; the Positive branch keeps positive samples unchanged.</para>
/// </summary>
public static class LogPolaritySampleFilter
{
    public static (double[], double[]) Filter(string polarity, double[] t, double[] v)
    {
        if (polarity != "Positive" && polarity != "Negative")
            return (t, v);

        // Pairs are read only up to the shorter array, so extra trailing times or values are
        // dropped. Zero values match neither branch: v = [1, -2, 0] with "Negative" yields the
        // single value 2 at time t[1].
        int count = t.Length < v.Length ? t.Length : v.Length;
        var keptTime = new List<double>(count);
        var keptValue = new List<double>(count);

        for (int i = 0; i < count; i++)
        {
            if (polarity == "Positive" && v[i] > 0)
            {
                keptTime.Add(t[i]);
                keptValue.Add(v[i]);
            }
            else if (polarity == "Negative" && v[i] < 0)
            {
                keptTime.Add(t[i]);
                keptValue.Add(-v[i]);
            }
        }

        return (keptTime.ToArray(), keptValue.ToArray());
    }
}
