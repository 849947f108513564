/*
 * Routes a plan save. When the instrument's registered UUT came from the same file, the plan is
 * put into that UUT and the UUT file is rewritten; otherwise the plan is written alone to
 * sourcePath.
 */
using System;
using System.IO;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

public static class WelvalixDocumentSaver
{
    public static void Save(string instrumentId, WELVALIX.Instrument.TestPlan.WelvalixPlanFile plan, string sourcePath)
    {
        var (uut, uutPath) = WelvalixUutStore.Instance.Get(instrumentId);
        if (uut is not null && PathsEqual(uutPath, sourcePath))
        {
            uut.Plan = plan;
            WelvalixUutJson.Save(uut, uutPath);
            return;
        }
        WelvalixPlanJsonWriter.Save(plan, sourcePath);
    }

    /// <summary>
    /// Both sides are made absolute and compared ignoring case, so "C:\a\..\P.json" and "c:\p.JSON"
    /// count as the same file.
    /// </summary>
    public static bool PathsEqual(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
}
