/*
 * Turns workspace mode, auto mode and amend state into yes/no gating answers and banner text.
 * Every method is static, holds no state and reads no store, so callers pass in the current
 * values. Some answers interact: while amend is armed, ActiveTabFor reports Capture, yet
 * BackPinEnabled is false whatever the mode.
 */
using WELVALIX.Instrument.Protocol;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// Pure gating decisions for the bottom sub ribbon and the workspace modes.
/// </summary>
public static class WelvalixRibbonPolicy
{
    /// <summary>
    /// Whether a bottom-ribbon button is enabled. Every button is currently enabled in every mode.
    /// </summary>
    public static bool ButtonEnabled(string moduleId, WelvalixWorkspaceMode mode)
    {
        // File buttons: New/Open Test and New/Open UUT stay enabled in every mode.
        return moduleId switch
        {
            "welvalix.new-test" => true,
            "welvalix.open-test" => true,
            "welvalix.uut-new" => true,
            "welvalix.uut-open" => true,
            _ => true,
        };
    }

    /// <summary>Whether a mode is enabled for a document kind; currently always true.</summary>
    public static bool ModeEnabled(WelvalixWorkspaceMode mode, WelvalixDocumentKind kind) => true;

    /// <summary>
    /// Capture/Auto-Test need a curve to test against: nothing is loaded → a nudge (not a block).
    /// Other modes are exempt.
    /// </summary>
    public static bool AuthorModeNeedsPlanNudge(WelvalixWorkspaceMode mode, bool hasMaster)
    {
        // For example, Capture with no master gives true, Auto Test with a master gives false, and
        // Basic with none gives false.
        return (mode == WelvalixWorkspaceMode.Capture || mode == WelvalixWorkspaceMode.AutoTest) && !hasMaster;
    }

    /// <summary>Whether the active mode's runner owns the scope (decided by mode, never by pin
    /// state): Capture, Auto Test, Manual Test and Cont/Once run it per pin, so a test runs at the
    /// frequency of the pin's golden.</summary>
    public static bool AutoFrequencyRunnerOwned(WelvalixWorkspaceMode mode)
    {
        return mode == WelvalixWorkspaceMode.Capture
            || mode == WelvalixWorkspaceMode.AutoTest
            || mode == WelvalixWorkspaceMode.ManualTest
            || mode == WelvalixWorkspaceMode.Cont
            || mode == WelvalixWorkspaceMode.Once;
    }

    /// <summary>Whether to re-arm after an applied edit: every auto mode except ManualCapture, the
    /// amend's single-pin capture.</summary>
    public static bool RearmOnApply(WelvalixAutoMode current)
    {
        // Only ManualCapture returns false; every other auto mode re-arms.
        return current != WelvalixAutoMode.ManualCapture;
    }

    /// <summary>
    /// Mode for the displayed ribbon: Capture while amend is armed, otherwise the store mode.
    /// </summary>
    public static WelvalixWorkspaceMode ActiveTabFor(WelvalixWorkspaceMode storeMode, bool amendArmed)
    {
        // Armed amend overrides the stored mode, so Basic with amend armed displays the Capture
        // ribbon.
        return amendArmed ? WelvalixWorkspaceMode.Capture : storeMode;
    }

    /// <summary>
    /// Banner text while amend targeting is armed; null when not armed.
    /// <paramref name="pinLabel"/> is the operator-facing pin identity.
    /// </summary>
    public static string? AmendBannerText(bool amendArmed, string? pinLabel)
    {
        // A null pinLabel interpolates as empty, leaving the text ending in "to ".
        return amendArmed ? $"AMEND ARMED: touch probe to {pinLabel}" : null;
    }

    /// <summary>
    /// Previous Pin gate: enabled only while amend is not armed, in Capture, Auto Test or Cont.
    /// </summary>
    public static bool BackPinEnabled(WelvalixWorkspaceMode mode, bool amendArmed)
    {
        // Unarmed Capture or Auto Test gives true, armed Capture gives false.
        return !amendArmed && (mode == WelvalixWorkspaceMode.Capture || mode == WelvalixWorkspaceMode.AutoTest
            || mode == WelvalixWorkspaceMode.Cont);
    }

    /// <summary>Cont/Once own the scope per pin, so manual scope widgets are isolated.</summary>
    public static bool SignalControlsEnabled(WelvalixWorkspaceMode mode)
    {
        // Capture is runner-owned yet keeps its signal controls; only Cont and Once both own the
        // runner and disable them.
        return !(mode == WelvalixWorkspaceMode.Cont || mode == WelvalixWorkspaceMode.Once);
    }

    /// <summary>
    /// Pin overlays apply in every mode except Basic.
    /// </summary>
    public static bool PinOverlaysApplyIn(WelvalixWorkspaceMode mode) => mode != WelvalixWorkspaceMode.Basic;
}
