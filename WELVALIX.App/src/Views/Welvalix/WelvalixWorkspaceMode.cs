/*
 * The workspace modes a WELVALIX instrument can be in, and the small choice enums the document
 * prompts return. Modes are persisted by name, so the member order carries no meaning.
 */
namespace WELVALIX.App.Views.Welvalix;

/// <summary>What the workspace is doing: Basic compare, plan authoring (Edit, Capture), testing a
/// UUT (Test, AutoTest, ManualTest, Cont, Once) or reviewing (History).</summary>
public enum WelvalixWorkspaceMode
{
    Test,
    Basic,
    Edit,
    Capture,
    AutoTest,
    ManualTest,
    Cont,
    Once,
    History,
}

/// <summary>Which document is open for an instrument.</summary>
public enum WelvalixDocumentKind { None, Plan, Uut }

/// <summary>Answer to "the plan changed since this UUT was made".</summary>
public enum WelvalixUutUpdateChoice { Update, Ignore }

/// <summary>Where a new UUT takes its plan from (prompt results 1, 2, else 0).</summary>
public enum WelvalixUutPlanSource { Cancel, UseOpen, PickFile }

/// <summary>What opening an existing UUT should do (prompt results 1, 2, else 0).</summary>
public enum WelvalixUutOpenIntent { Cancel, Continue, Retest }
