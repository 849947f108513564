/*
 * The write-behind point for per-cell Mini-Scope state, flushed when the settings window closes so
 * a disk write happens once per settings session and never per capture. The Mini-Scopes view keeps
 * no per-cell state of its own yet (its cells are rebuilt from the plan, the selection and
 * WelvalixMiniScopePrefStore), so there is never anything pending and a flush writes nothing.
 */
namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Process-wide per-cell Mini-Scope state; empty until a view records per-cell counts.
    /// </summary>
    public sealed class WelvalixMiniScopePerCellStore
    {
        public static WelvalixMiniScopePerCellStore Instance { get; } = new();

        private WelvalixMiniScopePerCellStore() { }

        /// <summary>Writes pending per-cell state; nothing is ever pending, so this does nothing.</summary>
        public void FlushIfDirty() { }
    }
}
