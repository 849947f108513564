/*
 * Holds the panel key strings and a switch that returns, for each workspace mode, the keys of the
 * panels to show. Each call builds a new array. A host needs only the mode to know which panels to
 * create, using these same constants as keys.
 */
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Single source of truth mapping <c>mode → which panels the center column renders</c>. Rendering
/// hosts read from this map — adding a new panel or a new mode means editing this file only.
/// Each mode owns a deterministic visible-panel set.
/// </summary>
public static class WelvalixModeLayout
{
    /// <summary>Panel-key constants used by both the map and the rendering hosts.</summary>
    public const string PcbImage = "pcb-image";
    public const string PcbNavigator = "pcb-navigator";
    public const string TestTree = "test-tree";
    public const string EditPoints = "edit-points";
    /// <summary>
    /// ViScope and SigGen appear in every mode except Edit; Basic shows them with Examples and no
    /// board panels.
    /// </summary>
    public const string ViScope = "vi-scope";
    public const string SigGen = "sig-gen";
    public const string MiniScopes = "mini-scopes";
    /// <summary>
    /// FailedTests is listed only by the default arm. AutoTest, ManualTest and any mode without its
    /// own arm show it, while Edit, Capture and Basic never do.
    /// </summary>
    public const string FailedTests = "failed-tests";

    /// <summary>Examples content panel shown in Basic mode.</summary>
    public const string Examples = "examples";

    /// <summary>
    /// Panels that mode <paramref name="mode"/> renders. Order is significant only for layout
    /// (the host walks them top-down). Edit shows the board and the edit points; Capture adds the
    /// scope, signal generator and mini scopes; Basic shows only the scope, signal generator and
    /// examples; every other mode (the test modes) also lists failed tests.
    /// </summary>
    public static IReadOnlyCollection<string> VisiblePanels(WelvalixWorkspaceMode mode)
        => mode switch
        {
            WelvalixWorkspaceMode.Edit => new[]
            {
                PcbImage, PcbNavigator, TestTree, EditPoints,
            },
            WelvalixWorkspaceMode.Capture => new[]
            {
                PcbImage, PcbNavigator, TestTree, ViScope, SigGen, MiniScopes,
            },
            WelvalixWorkspaceMode.Basic => new[]
            {
                ViScope, SigGen, Examples,
            },
            _ => new[] // AutoTest
            {
                PcbImage, PcbNavigator, TestTree, ViScope, SigGen, MiniScopes, FailedTests,
            },
        };
}
