/*
 * Maps action-type strings to parameterless handlers and runs the matching one on request.
 * Register adds or replaces an entry, Unregister drops it, and IsRegistered and Dispatch look up
 * the same dictionary, so a type dispatches only between its Register and Unregister calls.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Dictionary-based action dispatcher for tile button handlers.
///
/// Replaces the growing if/else chain in MainWindow.xaml.cs with
/// a registry that maps action type strings to handler delegates.
/// New actions are registered in MainWindow constructor — adding a
/// new tile type requires only one <c>Register()</c> call.
/// </summary>
public sealed class ActionRegistry
{
    /// <summary>
    /// Keys use the default case-sensitive comparer, so "Start" and "start" are separate actions.
    /// </summary>
    private readonly Dictionary<string, Action> _actions = new();

    /// <summary>Number of registered actions.</summary>
    public int Count => _actions.Count;

    /// <summary>Register a handler for the given action type.</summary>
    public void Register(string actionType, Action handler)
    {
        if (string.IsNullOrEmpty(actionType))
            throw new ArgumentException("Action type must not be null or empty", nameof(actionType));
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));

        // The indexer overwrites, so registering a type twice keeps only the second handler and
        // Count does not grow.
        _actions[actionType] = handler;
    }

    /// <summary>Unregister a handler. Does nothing if not found.</summary>
    public void Unregister(string actionType)
    {
        _actions.Remove(actionType);
    }

    /// <summary>Check whether an action type is registered.</summary>
    public bool IsRegistered(string actionType)
    {
        return _actions.ContainsKey(actionType);
    }

    /// <summary>
    /// Dispatch an action by type. Returns true if handled, false if unknown.
    /// </summary>
    public bool Dispatch(string actionType)
    {
        if (_actions.TryGetValue(actionType, out var handler))
        {
            // An exception thrown by the handler propagates out of Dispatch, so true is returned
            // only after the handler has completed.
            handler();
            return true;
        }
        return false;
    }
}
