/*
 * Holds per-instrument UUT Amend arm state and carries "arm this pin as golden" requests. The
 * armed store maps each instrument to one pin under a lock and raises Changed after every
 * SetArmed. The request class raises one event and tells the caller whether any handler was
 * attached.
 */
using System;
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Per-instrument UUT Amend arm state: the armed PIN per instrument. Setting an empty PIN clears
/// the instrument's entry.
/// </summary>
public sealed class WelvalixAmendArmedStore
{
    public static WelvalixAmendArmedStore Instance { get; } = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, string> _armedPinByInstrument = new();

    public WelvalixAmendArmedStore() { }

    public event Action<string>? Changed;

    public void SetArmed(string instrumentId, string pinUid)
    {
        lock (_lock)
        {
            // A null or empty pin removes the entry, so ArmedPin then returns null.
            if (string.IsNullOrEmpty(pinUid))
                _armedPinByInstrument.Remove(instrumentId);
            else
                _armedPinByInstrument[instrumentId] = pinUid;
        }
        // Changed is raised outside the lock and on every call, even when the stored value did not
        // change.
        Changed?.Invoke(instrumentId);
    }

    public string? ArmedPin(string instrumentId)
    {
        lock (_lock)
        {
            return _armedPinByInstrument.TryGetValue(instrumentId, out var p) ? p : null;
        }
    }

    /// <summary>
    /// Clear raises no Changed event, so listeners are not told that entries were dropped.
    /// </summary>
    public void Clear()
    {
        lock (_lock) { _armedPinByInstrument.Clear(); }
    }
}

/// <summary>
/// Process-wide request bus for "arm this passed pin as the UUT golden". Listeners handle the
/// request for their instrument.
/// </summary>
public sealed class WelvalixAmendGoldenRequests
{
    public static WelvalixAmendGoldenRequests Instance { get; } = new();

    public WelvalixAmendGoldenRequests() { }

    /// <summary>(instrumentId, pinUid, optional note).</summary>
    public event Action<string, string, string>? Requested;

    /// <summary>
    /// Raise an arm request. Returns true iff at least one listener saw it, so the caller can tell
    /// whether the request was delivered.
    /// </summary>
    public bool Request(string instrumentId, string pinUid, string note)
    {
        // The delegate is copied first, so a handler removed between the null check and the call
        // cannot cause a null invocation.
        var handler = Requested;
        if (handler == null) return false;
        // Exceptions from any handler reach the caller, and the method returns true only when the
        // handlers finish without throwing.
        handler(instrumentId, pinUid, note);
        return true;
    }
}
