/*
 * Keeps a last-in, first-out record of viewport states, so the most recently saved view is
 * restored first.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// A simple view-history stack. Push a state before each jump; TryPop returns the last state.
/// </summary>
public sealed class WelvalixPcbViewHistory
{
    private readonly Stack<WelvalixPcbViewState> _stack = new();

    public int Count => _stack.Count;

    public void Push(WelvalixPcbViewState state) => _stack.Push(state);

    public bool TryPop(out WelvalixPcbViewState state)
    {
        // An empty history returns false with a default state instead of letting Pop throw.
        if (_stack.Count == 0)
        {
            state = default;
            return false;
        }
        state = _stack.Pop();
        return true;
    }

    public void Clear() => _stack.Clear();
}
