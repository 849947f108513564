/*
 * Holds one shell-wide choice of which recalled file is the compare target, and raises a
 * parameterless event when that choice changes.
 */
namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Per-shell store for which recalled .ast file is compared against. <see cref="Changed"/>
/// fires whenever the selection changes so any visible recall list can repaint.
/// </summary>
public sealed class WelvalixRecalledCompareStore
{
    public static WelvalixRecalledCompareStore Instance { get; } = new WelvalixRecalledCompareStore();
    private WelvalixRecalledCompareStore() { }

    /// <summary>Path of the recalled .ast compared against, or null.</summary>
    public string? Path { get; private set; }

    /// <summary>Fires when the compared .ast selection changes.</summary>
    public event Action? Changed;

    /// <summary>Star toggle: re-clicking the compared .ast clears it; another selects it.</summary>
    public void Toggle(string path)
    {
        // The match ignores case. With Path "A.ast", Toggle("a.ast") sets it to null, while
        // Toggle("B.ast") replaces it. Changed is raised on every Toggle.
        Path = string.Equals(Path, path, StringComparison.OrdinalIgnoreCase) ? null : path;
        Changed?.Invoke();
    }

    /// <summary>Clears the selection; a no-op when nothing is selected.</summary>
    public void Clear()
    {
        // Returning early avoids raising Changed when nothing would change.
        if (Path is null)
        {
            return;
        }
        Path = null;
        Changed?.Invoke();
    }
}
