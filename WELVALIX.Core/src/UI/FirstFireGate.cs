/*
 * Provides a one-shot gate that picks exactly one winner among concurrent callers, and Reset
 * re-arms it.
 */
namespace WELVALIX.Core.UI;

using System.Threading;

/// <summary>
/// Atomic "fire exactly once" gate.
///
/// The gate is a thin Interlocked.CompareExchange wrapper: exactly one
/// caller of <see cref="TryFire"/> wins; all others are told explicitly
/// that the gate has already fired.
/// </summary>
public sealed class FirstFireGate
{
    /// <summary>
    /// 0 means not yet fired and 1 means fired. It is an int because Interlocked.CompareExchange
    /// has no bool overload, and it is only touched through Interlocked.
    /// </summary>
    private int _fired;

    /// <summary>
    /// Atomically transitions the gate from "not yet fired" to "fired".
    /// Returns true on the single call that performs the transition (the
    /// winner); all later calls return false.  Safe to call concurrently
    /// from any number of threads.
    /// </summary>
    public bool TryFire()
        => Interlocked.CompareExchange(ref _fired, 1, 0) == 0;

    /// <summary>
    /// Reset the gate so it can fire again.
    /// </summary>
    public void Reset()
        => Interlocked.Exchange(ref _fired, 0);
}
