/*
 * Joins the non-empty chosen parts with underscores and ends with a five-digit counter, so
 * ("run","Ic","IV",42,true,false) gives "run_Ic_00042.csv".
 */
using System.Collections.Generic;

namespace WELVALIX.Core.UI;

public static class CsvExportHelper
{
    public static string BuildFilename(string prefix, string graphTitle, string graphType, int counter,
        bool includeGraphTitle, bool includeGraphType)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(prefix)) parts.Add(prefix);
        if (includeGraphTitle && !string.IsNullOrEmpty(graphTitle)) parts.Add(graphTitle);
        if (includeGraphType && !string.IsNullOrEmpty(graphType)) parts.Add(graphType);
        parts.Add(counter.ToString("D5"));
        return string.Join("_", parts) + ".csv";
    }
}
