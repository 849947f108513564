/*
 * Decides which document's plan the front-panel Prev/Step runs against and pushes that choice into
 * WelvalixPlanStore. Select maps a workspace mode to a document kind. The coordinator listens to the
 * mode, Master plan and UUT stores and re-runs Apply on the UI thread for whichever instrument
 * changed. Apply reads the plan of the selected document and either sets it as active or empties
 * the active entry. It writes only when the value really differs.
 */
using System;
using Avalonia.Threading;

namespace WELVALIX.App.Views.Welvalix
{
    /// <summary>
    /// Which workspace document family should be the "active plan" for the front-panel Prev/Step.
    ///
    /// <para><see cref="WelvalixPlanStore"/> is the active-plan source; it is kept in lockstep with the
    /// active document selected by the workspace mode and with that document's loaded plan.</para>
    ///
    /// <para>Modes without a document have no plan - the instrument's entry is cleared rather than
    /// left on the last-loaded plan.</para>
    /// </summary>
    public enum WelvalixActiveDocKind
    {
        /// <summary>No active plan - clear the instrument instead of leaving the last-loaded plan stuck.</summary>
        None,

        /// <summary>The Master plan is the active plan.</summary>
        Master,

        /// <summary>The current UUT buffer is the active plan.</summary>
        Uut,
    }

    /// <summary>Pure mode-to-doc-kind policy; side effects live in <see cref="WelvalixActiveDocumentCoordinator"/>.</summary>
    public static class WelvalixActiveDocument
    {
        /// <summary>
        /// Edit and Capture (plan authoring) map to Master, AutoTest and ManualTest (testing a UUT)
        /// map to Uut, and every other mode, such as Basic, maps to None.
        /// </summary>
        public static WelvalixActiveDocKind Select(WelvalixWorkspaceMode mode) => mode switch
        {
            WelvalixWorkspaceMode.Edit or WelvalixWorkspaceMode.Capture => WelvalixActiveDocKind.Master,
            WelvalixWorkspaceMode.AutoTest or WelvalixWorkspaceMode.ManualTest => WelvalixActiveDocKind.Uut,
            _ => WelvalixActiveDocKind.None,
        };
    }

    /// <summary>
    /// Keeps <see cref="WelvalixPlanStore"/> in lockstep with the workspace mode and each doc family's
    /// loaded plan, so the Prev/Step never leaves a stale plan loaded.
    /// </summary>
    public sealed class WelvalixActiveDocumentCoordinator
    {
        public static WelvalixActiveDocumentCoordinator Instance { get; } = new();
        private bool _wired;

        private WelvalixActiveDocumentCoordinator() { }

        /// <summary>
        /// Ensure can be called more than once; _wired makes sure the three handlers are attached
        /// only on the first call.
        /// </summary>
        public void Ensure()
        {
            if (_wired) return;
            _wired = true;
            // Each change is posted to the UI thread, so Apply runs later and reads whatever the
            // stores hold at that moment, not at the time the event fired.
            WelvalixWorkspaceModeStore.Instance.Changed += id => Dispatcher.UIThread.Post(() => Apply(id));
            WelvalixMasterPlanStore.Instance.Changed += id => Dispatcher.UIThread.Post(() => Apply(id));
            WelvalixUutStore.Instance.Changed += id => Dispatcher.UIThread.Post(() => Apply(id));
        }

        /// <summary>
        /// Apply reads current state from the stores, so calling it again for the same instrument
        /// with nothing changed does no writes.
        /// </summary>
        public static void Apply(string instrumentId)
        {
            switch (WelvalixActiveDocument.Select(WelvalixWorkspaceModeStore.Instance.Get(instrumentId)))
            {
                case WelvalixActiveDocKind.None:
                    ClearActive(instrumentId);
                    break;
                case WelvalixActiveDocKind.Master:
                    {
                        // A Master document with no loaded plan empties the active entry instead
                        // of keeping an older plan.
                        var (plan, path) = WelvalixMasterPlanStore.Instance.Get(instrumentId);
                        if (plan != null)
                            SetActive(instrumentId, plan, path);
                        else
                            ClearActive(instrumentId);
                        break;
                    }
                case WelvalixActiveDocKind.Uut:
                    {
                        // For UUT documents the active plan is the Plan carried inside the loaded
                        // UUT file.
                        var (file, path) = WelvalixUutStore.Instance.Get(instrumentId);
                        if (file != null)
                            SetActive(instrumentId, file.Plan, path);
                        else
                            ClearActive(instrumentId);
                        break;
                    }
            }
        }

        /// <summary>No plan is loaded for this instrument's document - leave the store empty.</summary>
        private static void ClearActive(string instrumentId)
        {
            // The store is written only when it holds a plan, so clearing an entry that is already
            // empty causes no Set call.
            var (current, _) = WelvalixPlanStore.Instance.Get(instrumentId);
            if (current != null)
                WelvalixPlanStore.Instance.Set(instrumentId, null, "");
        }

        private static void SetActive(string instrumentId, WELVALIX.Instrument.TestPlan.WelvalixPlanFile plan, string path)
        {
            var (current, currentPath) = WelvalixPlanStore.Instance.Get(instrumentId);
            // The Set is skipped when the store already holds the same plan instance and a path
            // that matches ignoring case, so repeated Apply calls cause no extra writes.
            if (ReferenceEquals(current, plan) && string.Equals(currentPath, path, StringComparison.OrdinalIgnoreCase))
                return;
            WelvalixPlanStore.Instance.Set(instrumentId, plan, path);
        }
    }
}
