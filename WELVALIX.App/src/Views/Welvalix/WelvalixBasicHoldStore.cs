/*
 * Keeps one frozen set of reference and test V-I curves per instrument id, so that several views
 * can share a held capture. The two pairs are stored independently: setting one keeps the other.
 * After every change, subscribers get the instrument id through Changed. BlinkRequested is a
 * separate signal and carries no curve data.
 */
namespace WELVALIX.App.Views.Welvalix;

public sealed class WelvalixBasicHoldStore
{
    public static WelvalixBasicHoldStore Instance { get; } = new();

    public readonly record struct Frozen(
        double[] RefV, double[] RefI,
        double[] TestV, double[] TestI);

    private readonly object _lock = new();
    /// <summary>
    /// There is one entry per instrument id, and access goes only through _lock.
    /// </summary>
    private readonly Dictionary<string, Frozen> _byId = new();

    public event Action<string>? Changed;
    public event Action<string>? BlinkRequested;

    public Frozen Get(string instrumentId)
    {
        // An unknown id returns default, which has all four arrays null.
        lock (_lock) return _byId.TryGetValue(instrumentId, out var f) ? f : default;
    }

    public void SetReference(string instrumentId, double[] v, double[] i)
    {
        lock (_lock)
        {
            // Start from the existing entry so the test pair it already holds survives this
            // update.
            var f = _byId.TryGetValue(instrumentId, out var e) ? e : default;
            _byId[instrumentId] = f with { RefV = v, RefI = i };
        }
        // The event is raised after the lock is released, so a handler that calls Get does not run
        // while the lock is held.
        Changed?.Invoke(instrumentId);
    }

    public void SetTest(string instrumentId, double[] v, double[] i)
    {
        lock (_lock)
        {
            var f = _byId.TryGetValue(instrumentId, out var e) ? e : default;
            _byId[instrumentId] = f with { TestV = v, TestI = i };
        }
        Changed?.Invoke(instrumentId);
    }

    public void Clear(string instrumentId)
    {
        lock (_lock)
        {
            _byId.Remove(instrumentId);
        }
        Changed?.Invoke(instrumentId);
    }

    /// <summary>
    /// Only raises the event, and nothing is stored.
    /// </summary>
    public void RequestBlink(string instrumentId) => BlinkRequested?.Invoke(instrumentId);
}
