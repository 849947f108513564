/*
 * Maps tile names to lists of callbacks. OnStateChanged hands the new visuals to every callback
 * under that name in registration order, and unknown names are ignored.
 */
using System.Collections.Generic;
namespace WELVALIX.Core.UI;

public sealed class ToolbarTileRegistry
{
    private readonly Dictionary<string, List<System.Action<ButtonVisuals>>> _byName = new();

    public void Register(string name, System.Action<ButtonVisuals> applyVisuals)
    {
        // The same delegate registered twice is called twice, and Unregister removes only one
        // occurrence.
        if (!_byName.TryGetValue(name, out var list)) _byName[name] = list = new();
        list.Add(applyVisuals);
    }

    public void OnStateChanged(string name, ButtonVisuals visuals)
    {
        if (!_byName.TryGetValue(name, out var list)) return;
        foreach (var cb in list) cb(visuals);
    }

    public void Unregister(string name, System.Action<ButtonVisuals> applyVisuals)
    {
        if (_byName.TryGetValue(name, out var list)) list.Remove(applyVisuals);
    }
}
