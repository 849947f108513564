/*
 * Combines the recording capabilities of the connected instruments into one set of Run, Pause and
 * Stop visibility flags for the toolbar. Each flag starts false and turns true as soon as any
 * instrument supports that action. An empty collection therefore hides all three buttons.
 */
using System.Collections.Generic;
using WELVALIX.Core.Instruments;

namespace WELVALIX.Core.Recording;

/// <summary>
/// Pure aggregator for toolbar Run / Pause / Stop button visibility.
///
/// <para>Visibility is the OR across the connected set: a button is hidden
/// only when <i>no</i> connected instrument supports the capability.</para>
/// </summary>
public static class SystemRecordingCapability
{
    /// <summary>
    /// Toolbar visibility computed from the connected instruments' capability bits.
    /// </summary>
    /// <param name="ShowRun">True iff any connected instrument supports Run.</param>
    /// <param name="ShowPause">True iff any connected instrument supports Pause.</param>
    /// <param name="ShowStop">True iff any connected instrument supports Stop.</param>
    public readonly record struct Visibility(bool ShowRun, bool ShowPause, bool ShowStop);

    /// <summary>
    /// OR each capability bit across the supplied connected-instrument set.
    /// </summary>
    /// <param name="connected">Recording capabilities of every currently
    /// connected instrument.</param>
    public static Visibility Aggregate(IReadOnlyCollection<RecordingCapabilityDef> connected)
    {
        var run   = false;
        var pause = false;
        var stop  = false;
        // For example, A supporting Run and Stop plus B supporting only Pause makes all three
        // flags true.
        foreach (var d in connected)
        {
            if (d.SupportsRun)   run   = true;
            if (d.SupportsPause) pause = true;
            if (d.SupportsStop)  stop  = true;
        }
        return new Visibility(run, pause, stop);
    }
}
