/*
 * Holds one process-wide unlocked flag that starts false and tells subscribers when it flips.
 */
namespace WELVALIX.Core.UI;

/// <summary>
/// Process-wide flag gating UI-layout edit affordances. While <see cref="IsUnlocked"/> is
/// true the layout edit controls are shown; the rest of the time they stay hidden.
///
/// Session-only by design: defaults to locked at process start. Raises
/// <see cref="IsUnlockedChanged"/> only when the value actually changes.
/// </summary>
public static class LayoutEditMode
{
    private static bool _isUnlocked;

    public static bool IsUnlocked
    {
        get => _isUnlocked;
        set
        {
            // Assigning the current value returns early, so handlers fire only on a real change.
            if (_isUnlocked == value) return;
            _isUnlocked = value;
            // Handlers receive a null sender and the new flag value.
            IsUnlockedChanged?.Invoke(null, value);
        }
    }

    public static event EventHandler<bool>? IsUnlockedChanged;
}
