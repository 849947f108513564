/*
 * Derives two badge sets for an instrument from its registered UUT document: the orphaned pin
 * UIDs, and the distinct pin UIDs named by any amendment. Each set is null when empty, and both
 * are null when no UUT is registered.
 */
using System.Collections.Generic;
using WELVALIX.App.Welvalix;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

public static class WelvalixUutBadges
{
    public static (IReadOnlyCollection<string>? Orphans, IReadOnlyCollection<string>? Unfixed) For(string instrumentId)
    {
        var (uut, _) = WelvalixUutStore.Instance.Get(instrumentId);
        if (uut is null)
            return (null, null);

        IReadOnlyCollection<string>? orphans = uut.OrphanedPinUids.Count == 0 ? null : uut.OrphanedPinUids;
        IReadOnlyCollection<string>? unfixed = null;
        if (uut.Amendments.Count > 0)
        {
            var set = new HashSet<string>();
            foreach (var a in uut.Amendments)
                set.Add(a.PinUid);
            unfixed = set;
        }
        return (orphans, unfixed);
    }
}
