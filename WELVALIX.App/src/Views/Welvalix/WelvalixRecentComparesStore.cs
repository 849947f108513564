/*
 * Holds one shell-wide show-or-hide flag for a tree section. Set notifies only on a real change,
 * and Reset restores the default without notifying.
 */
namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Whether the "Recent Compares" test-plan tree section is shown. Listeners subscribe to
/// <see cref="Changed"/> and rebuild when the visibility toggles.
/// </summary>
public sealed class WelvalixRecentComparesStore
{
    public static WelvalixRecentComparesStore Instance { get; } = new WelvalixRecentComparesStore();
    private WelvalixRecentComparesStore() { }

    /// <summary>True to show the Recent Compares node (default); false to hide it.</summary>
    public bool Show { get; private set; } = true;

    /// <summary>Fires when <see cref="Show"/> toggles.</summary>
    public event Action? Changed;

    /// <summary>Sets the flag and notifies; a no-op when unchanged.</summary>
    public void Set(bool show)
    {
        // Repeated calls with the same value raise nothing, so listeners rebuild only on a real
        // toggle.
        if (Show == show)
        {
            return;
        }
        Show = show;
        Changed?.Invoke();
    }

    /// <summary>Restores the default (shown) without firing <see cref="Changed"/>.</summary>
    public void Reset() => Show = true;
}
