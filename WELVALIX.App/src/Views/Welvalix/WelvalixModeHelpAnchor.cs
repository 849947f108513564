/*
 * Maps a workspace mode to a help topic key with one switch expression; it keeps no state, so
 * callers can look the key up on each mode change.
 */
using Avalonia.Controls;
using WELVALIX.App.Controls;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Help anchor for each WELVALIX workspace mode — Basic, Edit, Capture, AutoTest, ManualTest:
/// <list type="bullet">
///   <item><b>Basic</b> → <c>basic-mode</c></item>
///   <item><b>Edit</b> and <b>Capture</b> → <c>test-plans</c></item>
///   <item><b>AutoTest</b> and <b>ManualTest</b> → <c>testing-a-board</c></item>
/// </list>
/// Any other mode falls back to <c>test-plans</c>.
/// </summary>
public static class WelvalixModeHelpAnchor
{
    /// <summary>
    /// Edit and Capture share one topic and the two test modes share another, so switching within a
    /// pair keeps the same help page.
    /// </summary>
    public static string For(WelvalixWorkspaceMode mode) => mode switch
    {
        WelvalixWorkspaceMode.Basic      => "basic-mode",
        WelvalixWorkspaceMode.Edit       => "test-plans",
        WelvalixWorkspaceMode.Capture    => "test-plans",
        WelvalixWorkspaceMode.AutoTest   => "testing-a-board",
        WelvalixWorkspaceMode.ManualTest => "testing-a-board",
        _                           => "test-plans",
    };
}
