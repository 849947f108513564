namespace WELVALIX.Core.UI;

/// <summary>
/// Pure decision predicate for promoting the connect phase when a config.reply arrives.
/// Only a local (non-remote) reply received while <see cref="ConnectPhase.Connecting"/> promotes;
/// a late reply after a cancel, or any other phase, is left alone.
/// </summary>
public static class ConnectPromotionGate
{
    /// <summary>
    /// True iff this config.reply should drive the user-facing phase to <see cref="ConnectPhase.Connected"/>.
    /// </summary>
    /// <param name="current">The phase the gate observed at handler entry.</param>
    /// <param name="isRemoteSpa">True iff the originating SPA was reached over a non-loopback network path.</param>
    public static bool ShouldPromoteOnConfigReply(ConnectPhase current, bool isRemoteSpa) =>
        !isRemoteSpa && current == ConnectPhase.Connecting;
}
