/*
 * Implements the File menu flows for master test plans (.ept) and per-unit UUT test documents
 * (.uut): picking or creating a file, checking its kind, loading or writing it, and publishing the
 * result into the per-instrument stores. Every flow ends the same way. If the needed document is
 * not already the one on screen, it sets the workspace mode (Edit for plans, AutoTest for UUTs),
 * then calls WelvalixActiveDocumentCoordinator.Apply. LocateMaster is shared by OpenUutAsync and
 * CheckDrift. CheckDrift in turn feeds PromptAndApplyUpdateAsync, which rebases an open UUT onto
 * its master and republishes it.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Open / New handlers for master test plans (*.ept) and UUT test
/// documents (*.uut), plus the plan-drift check and update prompt for an
/// open UUT.
///
/// <para>
/// The .uut files live in <c>WELVALIX_testplans/</c> alongside every
/// user-authored plan.
/// </para>
/// </summary>
public static class WelvalixTestPlanFileService
{
    /// <summary>
    /// Folder, under the resolved root, that test plans are authored into.
    /// </summary>
    private const string WelvalixTestPlanRelativeDir = "WELVALIX_testplans";

    /// <summary>
    /// Open a master test plan via the OS file dialog
    /// and apply it into the matching instrument card.
    /// </summary>
    /// <param name="topLevel">Owning TopLevel for the StorageProvider.</param>
    /// <param name="instrumentId">Instrument card the plan attaches to.</param>
    public static async Task OpenAsync(TopLevel topLevel, string instrumentId)
    {
        // These argument checks throw, while PromptAndApplyUpdateAsync silently returns on a null
        // topLevel.
        if (topLevel is null) throw new ArgumentNullException(nameof(topLevel));
        if (string.IsNullOrEmpty(instrumentId))
            throw new ArgumentException("instrumentId must be non-empty", nameof(instrumentId));

        var storage = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Open WELVALIX Test Plan",
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetTestPlansFolderAsync(topLevel),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("WELVALIX Test Plan (.ept)") { Patterns = new[] { "*.ept" } }
            }
        };

        // ConfigureAwait(true) resumes on the captured UI context, which the dialogs and store
        // updates that follow rely on.
        var results = await storage.OpenFilePickerAsync(options).ConfigureAwait(true);
        // The null-conditional chain collapses a null result list, an empty selection and a file
        // without a Path into the same null, so each counts as a cancel.
        var path = results?.FirstOrDefault()?.Path?.LocalPath;
        if (path is null) return; // user cancelled

        // Wrong-verb guard: a *.uut is a result record, not a plan.
        if (WelvalixUutSniffer.IsUutFile(path))
        {
            // A UUT picked through Open Plan is refused before any parsing. The master store keeps
            // whatever plan it already held.
            await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "Not a plan",
                "This file is a UUT test document (it carries a serial and test results). Open it with Open Test instead.", "OK").ConfigureAwait(true);
            return;
        }

        // An unreadable plan aborts with no message and no change to any store or mode.
        var plan = WelvalixPlanReader.Load(path);
        if (plan is null) return; // file wasn't readable as a plan

        // Route through the master store.
        WelvalixMasterPlanStore.Instance.Set(instrumentId, plan, path);

        // The "plan loaded" cue is modal-bound to EDIT: only surface the Edit tab
        // when Edit is not the document already on screen (e.g. a leftover UUT).
        // The loaded file stays on the store either way; switching to Edit by hand
        // shows it. Mirrors the UUT-open gate.
        if (WelvalixActiveDocument.Select(WelvalixWorkspaceModeStore.Instance.Get(instrumentId)) != WelvalixActiveDocKind.Master)
            WelvalixWorkspaceModeStore.Instance.Set(instrumentId, WelvalixWorkspaceMode.Edit);
        // Apply runs even when the mode was left unchanged, so the newly stored plan is pushed out
        // either way.
        WelvalixActiveDocumentCoordinator.Apply(instrumentId);
    }

    /// <summary>
    /// Starts a new UUT test document from the master plan currently open on
    /// the instrument card: prompts for a serial, writes a timestamped .uut next
    /// to the plan and switches to Auto Test.
    /// </summary>
    /// <param name="topLevel">Owning TopLevel for the prompts.</param>
    /// <param name="instrumentId">Instrument card the UUT attaches to.</param>
    public static async Task NewUutAsync(TopLevel topLevel, string instrumentId)
    {
        if (topLevel is null) throw new ArgumentNullException(nameof(topLevel));
        if (string.IsNullOrEmpty(instrumentId))
            throw new ArgumentException("instrumentId must be non-empty", nameof(instrumentId));

        // A new UUT can only be derived from a plan that is already in the master store, and both
        // the plan and its path are required.
        var (openPlan, openPlanPath) = WelvalixMasterPlanStore.Instance.Get(instrumentId);
        if (openPlan is null || string.IsNullOrEmpty(openPlanPath))
        {
            await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "No test plan open",
                "Open an existing Test Plan (*.ept) first, then start a new test.", "OK").ConfigureAwait(true);
            return;
        }

        var plan = openPlan;
        var planPath = openPlanPath;
        // The serial prompt shows the plan name, or the file name when the name is empty; for
        // example, a nameless plan at C:\plans\board.ept shows "board".
        var serial = await WelvalixUutPromptWindow.AskSerialAsync(topLevel,
            string.IsNullOrEmpty(plan.PlanName) ? System.IO.Path.GetFileNameWithoutExtension(planPath) : plan.PlanName).ConfigureAwait(true);
        // Both null and an empty serial abort, so no empty-serial UUT is ever created.
        if (string.IsNullOrEmpty(serial)) return; // user cancelled

        var uutPath = WelvalixUutFilenamer.Suggest(planPath, plan.PlanName, serial, DateTime.UtcNow);
        // An existing file is never overwritten. The user is told to retry, because the next
        // attempt uses a new time in the suggested name.
        if (System.IO.File.Exists(uutPath))
        {
            await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "UUT already exists",
                "A UUT document with this exact name already exists:\n" + uutPath + "\n\nTry again (the name is timestamped), or use Open Test to continue or retest it.", "OK").ConfigureAwait(true);
            return;
        }

        var uut = WelvalixUutLifecycle.CreateFrom(plan, planPath, serial, DateTime.UtcNow.ToString("o"), Environment.UserName);
        // The file is saved before the store is updated, so if Save throws, the store still holds
        // the previous UUT.
        WelvalixUutJson.Save(uut, uutPath);
        WelvalixUutStore.Instance.Set(instrumentId, uut, uutPath);

        // Only surface Auto Test when the UUT is not already the document on screen.
        if (WelvalixActiveDocument.Select(WelvalixWorkspaceModeStore.Instance.Get(instrumentId)) != WelvalixActiveDocKind.Uut)
            WelvalixWorkspaceModeStore.Instance.Set(instrumentId, WelvalixWorkspaceMode.AutoTest);
        WelvalixActiveDocumentCoordinator.Apply(instrumentId);
    }

    /// <summary>
    /// Opens an existing UUT test document. A UUT that already carries results
    /// asks whether to continue or retest; a retest archives and resets the
    /// results first. The UUT's master plan is located and loaded when found.
    /// </summary>
    /// <param name="topLevel">Owning TopLevel for the StorageProvider.</param>
    /// <param name="instrumentId">Instrument card the UUT attaches to.</param>
    public static async Task OpenUutAsync(TopLevel topLevel, string instrumentId)
    {
        if (topLevel is null) throw new ArgumentNullException(nameof(topLevel));
        if (string.IsNullOrEmpty(instrumentId))
            throw new ArgumentException("instrumentId must be non-empty", nameof(instrumentId));

        var storage = topLevel.StorageProvider;
        var options = new FilePickerOpenOptions
        {
            Title = "Open Test: select a UUT document",
            AllowMultiple = false,
            SuggestedStartLocation = await TryGetTestPlansFolderAsync(topLevel),
            FileTypeFilter = new[]
            {
                new FilePickerFileType("WELVALIX UUT Test (.uut)") { Patterns = new[] { "*.uut" } }
            }
        };

        var results = await storage.OpenFilePickerAsync(options).ConfigureAwait(true);
        var path = results?.FirstOrDefault()?.Path?.LocalPath;
        if (path is null) return; // user cancelled

        // Only IO and access errors get a friendly message here; any other exception from Load
        // propagates to the caller.
        WelvalixUutFile? uut;
        try
        {
            uut = WelvalixUutJson.Load(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        {
            await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "Could not read the file",
                "The file could not be read:\n\n" + ex.Message + "\n\nIt may be open in another program, locked, or damaged. Close any program using it and try again.", "OK").ConfigureAwait(true);
            return;
        }

        // A null from Load means the file parsed but is not a UUT, which is kept apart from a read
        // failure.
        if (uut is null)
        {
            await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "Not a UUT document",
                "That file is not a UUT test document (no serial / results envelope). Master plans open with Open Plan.", "OK").ConfigureAwait(true);
            return;
        }

        // A UUT with no recorded tests opens directly; only one with results asks whether to
        // continue, retest or cancel.
        if (uut.Tests.Count > 0)
        {
            var intent = await WelvalixUutPromptWindow.AskOpenIntentAsync(topLevel, uut.Serial).ConfigureAwait(true);
            if (intent == WelvalixUutOpenIntent.Cancel) return;
            if (intent == WelvalixUutOpenIntent.Retest)
            {
                // On retest, the reset UUT is written back to the same path before the master is
                // looked up, so the on-disk file already reflects the reset even if a later step
                // fails.
                WelvalixUutLifecycle.ArchiveAndReset(uut, DateTime.UtcNow.ToString("o"), Environment.UserName, "results reset for repaired-UUT retest");
                WelvalixUutJson.Save(uut, path);
            }
        }

        // If the master cannot be found, the master store keeps its previous plan for this
        // instrument, and the UUT still opens.
        var (master, masterPath) = LocateMaster(uut, path);
        if (master is not null)
            WelvalixMasterPlanStore.Instance.Set(instrumentId, master, masterPath);
        WelvalixUutStore.Instance.Set(instrumentId, uut, path);

        // Only surface Auto Test when the UUT is not already the document on screen.
        if (WelvalixActiveDocument.Select(WelvalixWorkspaceModeStore.Instance.Get(instrumentId)) != WelvalixActiveDocKind.Uut)
            WelvalixWorkspaceModeStore.Instance.Set(instrumentId, WelvalixWorkspaceMode.AutoTest);
        WelvalixActiveDocumentCoordinator.Apply(instrumentId);
    }

    /// <summary>
    /// Compares the open UUT against its master plan. The diff is null when no
    /// UUT is open or its master cannot be located.
    /// </summary>
    /// <param name="instrumentId">Instrument card holding the UUT.</param>
    public static (WelvalixUutDiffSummary? Diff, WelvalixUutFile? Uut, string UutPath, string MasterPath) CheckDrift(string instrumentId)
    {
        // The tuple lets callers tell apart "no UUT" (Uut null) from "UUT but no master" (Uut set,
        // MasterPath empty); in both cases Diff is null.
        var (uut, uutPath) = WelvalixUutStore.Instance.Get(instrumentId);
        if (uut is null) return (null, null, "", "");

        var (master, masterPath) = LocateMaster(uut, uutPath);
        if (master is null) return (null, uut, uutPath, "");

        // MasterPath is returned so the caller can reload the plan, since the loaded master object
        // itself is not passed back.
        return (WelvalixUutDiff.Summarize(uut, master), uut, uutPath, masterPath);
    }

    /// <summary>
    /// Resolves and loads the master plan a UUT was created from; returns a
    /// null plan and an empty path when it cannot be found or read.
    /// </summary>
    internal static (WelvalixPlanFile? Plan, string PlanPath) LocateMaster(WelvalixUutFile uut, string uutPath)
    {
        // Resolve is given File.Exists as its existence test and a probe that reads a candidate's
        // PlanId. The probe swallows every exception into null, so an unreadable candidate counts
        // as a mismatch rather than an error.
        var resolved = WelvalixUutPlanLocator.Resolve(uut.PlanRef, uutPath, System.IO.File.Exists, uut.Plan.PlanId, p =>
        {
            try { return WelvalixPlanReader.Load(p)?.PlanId; }
            catch { return null; }
        });
        if (resolved is null) return (null, "");

        // The chosen file is loaded again outside any try, so an exception here reaches the
        // caller. A null load is still reported as not found.
        var plan = WelvalixPlanReader.Load(resolved);
        if (plan is not null) return (plan, resolved);
        return (null, "");
    }

    /// <summary>
    /// When the open UUT differs from its master plan, asks whether to update
    /// it; on Update the UUT is rebased onto the master, saved and reloaded.
    /// </summary>
    /// <param name="topLevel">Owning TopLevel for the prompts.</param>
    /// <param name="instrumentId">Instrument card holding the UUT.</param>
    public static async Task PromptAndApplyUpdateAsync(TopLevel topLevel, string instrumentId)
    {
        // Unlike the other entry points, a missing topLevel is a silent no-op here instead of an
        // exception.
        if (topLevel is null) return;

        var (diff, uut, uutPath, masterPath) = CheckDrift(instrumentId);
        // Nothing is shown unless a UUT, its master and at least one difference all exist.
        if (diff is null || uut is null || !diff.HasDifferences) return;

        var decision = await WelvalixUutPromptWindow.AskUpdateAsync(topLevel, uut.Serial, diff).ConfigureAwait(true);
        // The suppression is recorded whatever the choice, so ticking it and then declining still
        // stops later automatic prompts for this UUT path.
        if (decision.DontAskAgain)
            WelvalixUutUpdatePromptStore.Instance.SuppressAutoPrompt(uutPath);
        if (decision.Choice != WelvalixUutUpdateChoice.Update) return;

        // The master is reread from the path CheckDrift found, so the rebase uses the file as it
        // is on disk now.
        var master = WelvalixPlanReader.Load(masterPath);
        if (master is null) return;

        // The uut instance itself is what gets saved and republished afterwards; the returned
        // summary only supplies the revision and pin counts for the message.
        var rebase = WelvalixUutRebase.Rebase(uut, master, DateTime.UtcNow.ToString("o"), Environment.UserName);
        WelvalixUutJson.Save(uut, uutPath);
        // Rearm comes after the save, so the prompt state is reset only once the rebased UUT is on
        // disk.
        WelvalixUutUpdatePromptStore.Instance.Rearm(uutPath);
        WelvalixUutStore.Instance.Set(instrumentId, uut, uutPath);
        // WelvalixPlanStore gets the UUT's embedded plan under the UUT path; this is the store the
        // test-point pill reads, so its display refreshes from the rebased pins.
        WelvalixPlanStore.Instance.Set(instrumentId, uut.Plan, uutPath);

        await WelvalixUutPromptWindow.ShowMessageAsync(topLevel, "Plan updated",
            $"UUT {uut.Serial} updated to plan rev {rebase.ToRev}: {rebase.NewPins} new pin(s), {rebase.OrphanedPins} orphaned, {rebase.CarriedPins} result(s) carried.", "OK").ConfigureAwait(true);
    }

    /// <summary>
    /// File > New. Prompts for a
    /// board name, opens a save-file dialog under <c>WELVALIX_testplans/</c>,
    /// constructs a fresh empty plan, and persists it next to the existing
    /// plans.
    /// </summary>
    /// <param name="topLevel">Owning TopLevel for the StorageProvider.</param>
    /// <param name="instrumentId">Instrument card the new plan attaches to.</param>
    public static async Task NewAsync(TopLevel topLevel, string instrumentId)
    {
        // The steps run in order, and a cancel at either prompt leaves disk and stores untouched.
        if (topLevel is null) throw new ArgumentNullException(nameof(topLevel));
        if (string.IsNullOrEmpty(instrumentId))
            throw new ArgumentException("instrumentId must be non-empty", nameof(instrumentId));

        // 1. Board-name prompt. A null result
        //    means the user cancelled the prompt; abort the whole flow.
        var boardName = await WelvalixUutPromptWindow
            .AskBoardNameAsync(topLevel).ConfigureAwait(true);
        // Null means the prompt was cancelled, while a blank answer carries on with the name
        // "unknown".
        if (boardName is null) return;
        if (string.IsNullOrWhiteSpace(boardName)) boardName = "unknown";

        // 2. Save-file dialog seeded at WELVALIX_testplans/.
        var storage = topLevel.StorageProvider;
        var options = new FilePickerSaveOptions
        {
            Title = "Create new WELVALIX test plan…",
            SuggestedFileName = WelvalixUutFilenamer.Sanitise(boardName) + ".ept",
            DefaultExtension = "ept",
            SuggestedStartLocation = await TryGetTestPlansFolderAsync(topLevel),
            FileTypeChoices = new[]
            {
                new FilePickerFileType("WELVALIX Test Plan (.ept)") { Patterns = new[] { "*.ept" } }
            }
        };

        var file = await storage.SaveFilePickerAsync(options).ConfigureAwait(true);
        var path = file?.Path?.LocalPath;
        // A null path means the save dialog was dismissed; nothing has been written at this point.
        if (path is null) return; // user cancelled the save dialog

        // 3. Construct + persist the fresh plan.
        var fresh = new WelvalixPlanFile
        {
            PlanId = Guid.NewGuid().ToString("N"),
            PlanName = boardName
        };
        // Save can overwrite a file the user confirmed in the save dialog. The plan reaches the
        // master store only after the write, so a failed write leaves the store unchanged.
        WelvalixPlanJsonWriter.Save(fresh, path);

        // 4. Hand off to the master store.
        WelvalixMasterPlanStore.Instance.Set(instrumentId, fresh, path);

        // Same modal rule as OpenAsync: only surface the Edit tab when Edit
        // is not already the document on screen. The new plan sits in the
        // master store + on disk either way; flipping to Edit by hand shows
        // the freshly-created plan.
        if (WelvalixActiveDocument.Select(WelvalixWorkspaceModeStore.Instance.Get(instrumentId)) != WelvalixActiveDocKind.Master)
            WelvalixWorkspaceModeStore.Instance.Set(instrumentId, WelvalixWorkspaceMode.Edit);
        WelvalixActiveDocumentCoordinator.Apply(instrumentId);
    }

    /// <summary>Suggests the WELVALIX_testplans/ folder as the initial picker location.</summary>
    private static async Task<IStorageFolder?> TryGetTestPlansFolderAsync(TopLevel topLevel)
    {
        // Walks up to the resolved root (falling back to the app directory): the
        // user edits their plans in the repo (e.g. <repo>/CY2025/...) and the picker
        // should show those - the SAME file the test execution reads.
        // One resolver with the engine/document discovery, so which copy is never
        // ambiguous: a packaged app finds its bundled plans, a dev run finds the repo.
        var root = WELVALIX.Core.UI.WelvalixRootResolver.FindRoot(AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
        // The folder is resolved under the root found by walking up from the app base directory,
        // falling back to the base directory itself.
        var folderPath = System.IO.Path.Combine(root, WelvalixTestPlanRelativeDir);
        // A failure to create the folder is ignored here; the next step then returns null or a
        // folder the picker cannot use.
        try { System.IO.Directory.CreateDirectory(folderPath); } catch { /* surface in dialog */ }
        // Any failure building the Uri or looking up the folder gives null, and all three pickers
        // accept null and fall back to their own start location.
        try { return await topLevel.StorageProvider.TryGetFolderFromPathAsync(new Uri(folderPath)); }
        catch { return null; }
    }
}
