/*
 * Keeps per-instrument enable flags for the previous-pin button behind a lock, and relays
 * step-back clicks as an event. Writers call SetEnabled, which stores the flag and raises
 * EnabledChanged; pills then call IsEnabled to read it. Clicks pass through RequestStepBack to
 * StepBackRequested without touching stored state.
 */
namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Per-shell store for the "PREV PIN" button. Two pieces of shell state:
/// <list type="bullet">
/// <item><description>
/// <b>StepBack signal</b> — <see cref="RequestStepBack"/> raises
/// <see cref="StepBackRequested"/> for whoever listens.
/// </description></item>
/// <item><description>
/// <b>Enabled flag</b> — per test; read via <see cref="IsEnabled"/>, and
/// <see cref="EnabledChanged"/> fires on each set so the button can re-pull.
/// </description></item>
/// </list>
/// </summary>
public sealed class WelvalixPrevPinStore
{
    public static WelvalixPrevPinStore Instance { get; } = new WelvalixPrevPinStore();

    /// <summary>Fires when a test's PREV PIN button is clicked (carries the instrumentId).</summary>
    public event Action<string>? StepBackRequested;
    /// <summary>
    /// Nothing is stored, so with no subscribers the request is simply dropped.
    /// </summary>
    public void RequestStepBack(string instrumentId) => StepBackRequested?.Invoke(instrumentId);

    private readonly object _lock = new object();
    // Per-test PREV PIN enable — each test owns its own flag.
    private readonly Dictionary<string, bool> _enabled = new Dictionary<string, bool>();

    /// <summary>
    /// Fires when an enabled flag is set (carries the instrumentId). Buttons
    /// re-pull <see cref="IsEnabled"/> in their handler.
    /// </summary>
    public event Action<string>? EnabledChanged;

    /// <summary>Read the (test's) enabled flag. Defaults true.</summary>
    public bool IsEnabled(string instrumentId)
    {
        // An instrument with no entry reads as enabled.
        lock (_lock)
            return _enabled.TryGetValue(instrumentId, out var v) ? v : true;
    }

    /// <summary>
    /// Set the (test's) enabled flag. Fires <see cref="EnabledChanged"/> on every call.
    /// </summary>
    public void SetEnabled(string instrumentId, bool enabled)
    {
        lock (_lock) { _enabled[instrumentId] = enabled; }
        // Raised outside the lock and even when the value did not change, so listeners may re-read
        // the same flag.
        EnabledChanged?.Invoke(instrumentId);
    }

    public void Clear()
    {
        // Raises no EnabledChanged, so visible buttons keep their last state. Afterwards every
        // instrument reads as enabled again.
        lock (_lock) { _enabled.Clear(); }
    }
}
