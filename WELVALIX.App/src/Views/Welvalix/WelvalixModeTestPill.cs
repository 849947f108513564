/*
 * Drives the Test tab's Auto Test and Manual Test buttons. A click stores the test mode for the
 * instrument and shows a prompt when no test document is open. The pill never touches a
 * coordinator itself, so a run starts only through whatever listens to the mode store, such as the
 * Author pill's ApplyMode. While attached, it listens to the mode, amend-armed and document stores
 * for its instrument. After each change it recomputes highlight and enablement on the UI thread.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.App.Welvalix;
using WELVALIX.App.Controls;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Mode pill for the <b>Test tab</b>. Contains the Auto Test and Manual Test buttons; Edit and
/// Capture live on the Author tab's <see cref="WelvalixModeAuthorPill"/>.
/// <list type="bullet">
///   <item><b>Auto Test</b> — selects <see cref="WelvalixWorkspaceMode.AutoTest"/>: probe pins against
///       their goldens, auto-advancing to the next untested pin.</item>
///   <item><b>Manual Test</b> — selects <see cref="WelvalixWorkspaceMode.ManualTest"/>: re-test the
///       selected pin without auto-advance.</item>
/// </list>
/// </summary>
public sealed class WelvalixModeTestPill : UserControl
{
    private readonly string _instrumentId;
    private readonly WelvalixModeButton _autoTestBtn;
    private readonly WelvalixModeButton _manualTestBtn;
    private bool _subscribed;
    private Action<string>? _onModeChanged;
    /// <summary>
    /// Amend state comes from WelvalixAmendArmedStore here, since this pill has no coordinator of its
    /// own.
    /// </summary>
    private Action<string>? _onAmendChanged;
    private Action<string>? _onUutChanged;

    public WelvalixModeTestPill(string instrumentId)
    {
        _instrumentId = instrumentId;
        _autoTestBtn = new WelvalixModeButton(
            glyph: "⏩",
            label: "Auto Test",
            tooltip: "Auto Test: probe pins to compare against their goldens; auto-advances to the next untested pin.",
            iconFile: "test_auto.png");
        _manualTestBtn = new WelvalixModeButton(
            glyph: "✋",
            label: "Manual Test",
            tooltip: "Manual Test: re-test the selected pin; no auto-advance (you pick the next pin). Use to retest a hard pin or go back.",
            iconFile: "test_manual.png");

        _autoTestBtn.Clicked += (_, _) => EnterTestMode(WelvalixWorkspaceMode.AutoTest);
        _manualTestBtn.Clicked += (_, _) => EnterTestMode(WelvalixWorkspaceMode.ManualTest);

        var row = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 0,
        };
        row.Children.Add(_autoTestBtn);
        row.Children.Add(_manualTestBtn);

        Content = row;

        AttachedToVisualTree += (_, _) => Subscribe();
        DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    private async void EnterTestMode(WelvalixWorkspaceMode mode)
    {
        try
        {
            // The mode is stored before the document check, so it takes effect even while the
            // prompt says no test is open.
            WelvalixWorkspaceModeStore.Instance.Set(_instrumentId, mode);

            // Item1 of the store's pair is the open test, and null means none; the message is
            // skipped when no top-level window is found.
            if (WelvalixUutStore.Instance.Get(_instrumentId).Item1 == null)
            {
                var host = TopLevel.GetTopLevel(this);
                if (host != null)
                    await WelvalixUutPromptWindow.ShowMessageAsync(
                        host, "No test open", "Open an existing test (*.uut) with Open Test, or create a new test from a test plan (*.ept) with New Test.");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WELVALIX] EnterTestMode failed: {ex}");
        }
    }

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;

        // All three handlers do the same thing: ignore other instruments and post a full refresh.
        _onModeChanged = id =>
        {
            if (Match(id))
                Dispatcher.UIThread.Post(RefreshVisuals);
        };
        _onAmendChanged = id =>
        {
            if (Match(id))
                Dispatcher.UIThread.Post(RefreshVisuals);
        };
        _onUutChanged = id =>
        {
            if (Match(id))
                Dispatcher.UIThread.Post(RefreshVisuals);
        };
        WelvalixWorkspaceModeStore.Instance.Changed += _onModeChanged;
        WelvalixAmendArmedStore.Instance.Changed += _onAmendChanged;
        WelvalixUutStore.Instance.Changed += _onUutChanged;

        // Changed reports only later changes, so the current state is painted once here.
        RefreshVisuals();
    }

    private void Unsubscribe()
    {
        // Does nothing unless Subscribe ran; the handlers are nulled so a later Subscribe builds
        // fresh ones.
        if (!_subscribed) return;
        if (_onModeChanged != null) WelvalixWorkspaceModeStore.Instance.Changed -= _onModeChanged;
        if (_onAmendChanged != null) WelvalixAmendArmedStore.Instance.Changed -= _onAmendChanged;
        if (_onUutChanged != null) WelvalixUutStore.Instance.Changed -= _onUutChanged;
        _onModeChanged = _onAmendChanged = _onUutChanged = null;
        _subscribed = false;
    }

    private bool Match(string id)
        => string.Equals(id, _instrumentId, StringComparison.OrdinalIgnoreCase);

    private void RefreshVisuals()
    {
        var mode = WelvalixWorkspaceModeStore.Instance.Get(_instrumentId);
        var armed = WelvalixAmendArmedStore.Instance.ArmedPin(_instrumentId) != null;
        // Uses the same ActiveTabFor rule as the Author pill, so both pills take their highlight
        // from one policy.
        var effective = WelvalixRibbonPolicy.ActiveTabFor(mode, armed);

        _autoTestBtn.IsActive = effective == WelvalixWorkspaceMode.AutoTest;
        _manualTestBtn.IsActive = effective == WelvalixWorkspaceMode.ManualTest;

        // The document kind decides whether the test modes are available (greyed out otherwise),
        // like the Author pill's Edit/Capture.
        var kind = WelvalixUutStore.Instance.KindFor(_instrumentId);
        // Enablement here depends only on document kind, unlike the Author pill's Capture button,
        // which the amend window also enables.
        _autoTestBtn.IsInteractionEnabled = WelvalixRibbonPolicy.ModeEnabled(WelvalixWorkspaceMode.AutoTest, kind);
        _manualTestBtn.IsInteractionEnabled = WelvalixRibbonPolicy.ModeEnabled(WelvalixWorkspaceMode.ManualTest, kind);
    }
}
