/*
 * Keeps one process-wide current help anchor, starting at the getting-started section, and tells
 * subscribers each time a new one is pushed.
 */
using System;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>The “help context” pushed by whatever has the user’s focus (the active
/// measurement view, the workspace page, the editor) so the help window can
/// scroll to — and re-scroll to — the right section.</summary>
public sealed class WelvalixHelpContextStore
{
    public static WelvalixHelpContextStore Instance { get; } = new();
    public string Current { get; private set; } = WelvalixHelpAnchors.GettingStarted;
    public event Action<string>? Changed;

    public void Push(string? anchor)
    {
        // Null or empty pushes are dropped, so Current is never empty; pushing the anchor that is
        // already current still raises Changed, which lets the help window scroll to it again.
        if (string.IsNullOrEmpty(anchor)) return;
        Current = anchor;
        Changed?.Invoke(anchor);
    }
}
