/*
 * Two mini scope modes to choose from: PrevNext or Dynamic.
 */
namespace WELVALIX.Core.UI.Welvalix;

public enum WelvalixMiniScopeMode { PrevNext, Dynamic }
