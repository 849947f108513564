/*
 * Two mini scope modes to choose from: PreviousNext (the pins before and after) or Dynamic (plan-wide).
 */
namespace WELVALIX.Core.UI.Welvalix;

public enum WelvalixMiniScopeMode { PreviousNext, Dynamic }
