/*
 * Lets exactly one connect click per policy instance start an automatic run. The publisher asks
 * the policy, which flips its one-shot flag, and on the first true it sends a config request with
 * action recording.run on the bus.
 */
using System.Collections.Generic;
using WELVALIX.Core.Comms;

namespace WELVALIX.Core.UI;

/// <summary>
/// One-shot policy for the "connect then auto-run once" feature. The first call to
/// <see cref="ShouldAutoRun"/> returns true; every later call returns false.
/// </summary>
public sealed class ConnectAutorunPolicy
{
    private bool _consumed;

    /// <summary>
    /// True iff this policy should auto-dispatch <c>recording.run</c> on the current Connect click.
    /// Sets the one-shot consumed flag on a true return so the next call is false.
    /// </summary>
    public bool ShouldAutoRun()
    {
        if (_consumed) return false;
        _consumed = true;
        return true;
    }
}

/// <summary>
/// Helper that publishes a <c>recording.run</c> config request on the bus when the
/// <see cref="ConnectAutorunPolicy"/> allows it.
/// </summary>
public static class ConnectAutorunPublisher
{
    public static void PublishIfShould(
        ConnectAutorunPolicy policy,
        IInstrumentBusPublisher bus,
        string busSource)
    {
        // The flag is used up before publishing, so if PublishConfigRequest throws, the auto-run
        // is not retried on a later connect.
        if (!policy.ShouldAutoRun()) return;

        bus.PublishConfigRequest(busSource, new Dictionary<string, object?>
        {
            ["action"] = "recording.run"
        });
    }
}
