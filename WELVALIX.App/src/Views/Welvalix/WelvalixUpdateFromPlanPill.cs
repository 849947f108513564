/*
 * Shows a button that lights up when the plan drift check for one instrument finds differences.
 * While the control is in the visual tree it listens to the workspace mode and UUT stores. Events
 * are filtered by instrument id and posted to the UI thread. Refresh recomputes visibility and
 * button state and may open the update dialogue on its own. PromptAsync lets only one dialogue run
 * at a time and refreshes once it closes.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Workspace-tab-bar drift-indicator button. Always occupies its slot;
/// chromatic and disabled while the UUT already matches the plan, lit and
/// clickable as soon as <see cref="WelvalixTestPlanFileService.CheckDrift"/> reports
/// new pins. Clicking opens the same acknowledge-and-ignore dialogue that the
/// boot auto-check fires.
/// Hidden in Basic mode (per instruction).
/// </summary>
public sealed class WelvalixUpdateFromPlanPill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixModeButton _btn;
    private Action<string>? _onModeChanged;
    private Action<string>? _onUutChanged;
    /// <summary>
    /// True while a dialogue is open. It blocks both clicks and auto-prompts from opening a second
    /// one.
    /// </summary>
    private bool _promptBusy;

    public WelvalixUpdateFromPlanPill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _btn = new WelvalixModeButton("↻", "Update", "Update from plan: lights when the master test plan (.ept) has changed since this board was last updated. Click to review the differences and apply them; your results are kept.", "previous pin.png", true);
        // The returned task is discarded, so the click handler returns at once.
        _btn.Clicked += (_, _) => _ = PromptAsync();
        Content = _btn;

        // Subscriptions follow the visual tree, so a detached pill holds no store handlers.
        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private void Subscribe()
    {
        // The null checks stop a repeated attach from adding a second handler.
        if (_onModeChanged == null)
        {
            _onModeChanged = id =>
            {
                // Refresh sets control properties, so it is posted to the UI thread rather than
                // run inside the store's event.
                if (Match(id)) Dispatcher.UIThread.Post(() => Refresh(autoPrompt: true));
            };
            WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
        }

        // Any change to this UUT may change its drift state — refresh.
        if (_onUutChanged == null)
        {
            _onUutChanged = id =>
            {
                if (Match(id)) Dispatcher.UIThread.Post(() => Refresh(autoPrompt: true));
            };
            WelvalixUutStore.Instance.Changed += _onUutChanged;
        }

        // The first refresh never auto-prompts, so attaching alone does not open the dialogue.
        Refresh(autoPrompt: false);
    }

    private void Unsubscribe()
    {
        if (_onModeChanged != null)
        {
            WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
            // Nulling the field lets the next attach subscribe again.
            _onModeChanged = null;
        }
        if (_onUutChanged != null)
        {
            WelvalixUutStore.Instance.Changed -= _onUutChanged;
            _onUutChanged = null;
        }
    }

    /// <summary>
    /// Matching ignores case, and a null id never matches a non-null instrument id.
    /// </summary>
    private bool Match(string? id)
        => string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase);

    private void Refresh(bool autoPrompt)
    {
        var isBasic = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId) == WelvalixWorkspaceMode.Basic;
        IsVisible = !isBasic;
        // Only the diff and the UUT path are used. A null diff counts as no differences.
        var (diff, _, uutPath, _) = WelvalixTestPlanFileService.CheckDrift(_instrumentId);
        var has = diff?.HasDifferences == true;
        _btn.IsActive = has;
        _btn.IsInteractionEnabled = has;
        // Auto-prompt only when there are differences and we're not in Basic
        // mode; otherwise the user can click the pill on demand.
        //
        // Also skipped silently if the user has previously ticked "ignore" with
        // a no-changes answer for this UUT (durable per-UUT suppression — see
        // WelvalixUutUpdatePromptStore). Changes-made answers do NOT suppress.
        if (has && autoPrompt && !isBasic && !_promptBusy
            && !WelvalixUutUpdatePromptStore.Instance.IsAutoPromptSuppressed(uutPath))
        {
            _ = PromptAsync();
        }
    }

    private async Task PromptAsync()
    {
        if (_promptBusy) return;
        _promptBusy = true;
        try
        {
            var top = TopLevel.GetTopLevel(this);
            // With no top level, for example after detaching, nothing is shown.
            if (top is not null)
                await WelvalixTestPlanFileService.PromptAndApplyUpdateAsync(top, _instrumentId);
        }
        finally
        {
            _promptBusy = false;
            // The refresh after the dialogue does not auto-prompt, so the new state shows without
            // the dialogue reopening.
            Refresh(autoPrompt: false);
        }
    }

}
