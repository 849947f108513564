/*
 * Holds the fixed set of help section ids as string constants, plus one list of all of them, so
 * code can name a section without typing its text and other code can walk every section.
 */
using System.Collections.Generic;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>The canonical, stable help-anchor ids — one per section of the bundled
/// user guide. Compiled into the app so the topic registry is complete
/// offline.</summary>
public static class WelvalixHelpAnchors
{
    public const string SignatureInterpretation = "signature-interpretation";
    public const string SignalControls = "signal-controls";
    public const string PcbImage = "pcb-image";
    public const string PcbNavigator = "pcb-navigator";
    public const string TestPlans = "test-plans";
    public const string TestingABoard = "testing-a-board";
    public const string Controls = "controls";
    public const string Troubleshooting = "troubleshooting";
    public const string BasicMode = "basic-mode";
    public const string ComponentParameters = "component-parameters";
    public const string ReferenceSignatures = "reference-signatures";
    public const string RecentCompares = "recent-compares";
    public const string GettingStarted = "getting-started";

    /// <summary>
    /// This list must hold every constant above, in declaration order; an id added as a constant
    /// but not here is missed by anything that iterates this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        SignatureInterpretation, SignalControls, PcbImage, PcbNavigator, TestPlans,
        TestingABoard, Controls, Troubleshooting, BasicMode, ComponentParameters,
        ReferenceSignatures, RecentCompares, GettingStarted
    ];
}
