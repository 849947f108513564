/*
 * Holds the Name box text with a flag recording whether the last change came from the user or from
 * code, and turns the pair into the name a create path should stamp. Code-driven updates go
 * through SetProgrammatically, while user text and suffixed candidates go through SetByUser. Only
 * the latter make ResolveCreateName return text; otherwise it returns an empty string so the
 * caller falls back to its derived default. The last call wins: SetProgrammatically after a user
 * edit clears the flag again, and Clear restores the starting state.
 */
namespace WELVALIX.Instrument.TestPlan;

/// <summary>
/// Live-name state for the ADD/EDIT component dialogs' Name TextBox
/// (manual-override semantic — auto-fills until the user types
/// into it, then never overwrites their entry).
///
/// The field is left blank until the user gives it a name (ADR_AF_0020): no
/// shape-templated default is seeded on dialog open — a blank name means the
/// wizard's post-Create LastClickedFootprint / common-default fallback chain runs.
///
/// Lifecycle:
/// * Every state rebuild calls <see cref="SetProgrammatically"/> — text changes
///   so UserEdited == false until the user types. The dialog's code-behind
///   wires <c>TextChanged</c> through to copy the field's value into
///   <c>NameText</c> (the canvas reads <c>NameText</c> directly to stamp the
///   component / pin tooltip — a field flag never reaches the canvas).
/// * Every Name-TextBox <c>TextChanged</c> the user fires forwards to
///   <see cref="SetByUser"/> — text changes so UserEdited == true; no further
///   non-prefix chars are replaced for the rest of that state.
/// * Create / Apply resolves the final name field value to the resolved name
///   via <see cref="ResolveCreateName"/> — the ONE resolution used by every
///   creation path (ADD-component dialog, the Common reservation card, and the
///   ADD-pin auto-suffix path), so a manual name is resolved identically
///   everywhere a manual name can arrive (no caller can miss the wiring).
///
/// The dialog (WelvalixComponentCreateDialog) owns its own WelvalixCreateNameField
/// instance: it rebuilds the name field from the current shape's default every
/// time the user picks a different shape on the still-open dialog.
///
/// Headless WPF-free logic lives here — the dotnet-test net8.0 cell exercises
/// the three transitions directly; the dialog code-behind is the thin shell
/// that wires Loaded / SelectionChanged / TextChanged to these calls.
///
/// SRS ref: [WELVALIX.CREATE-WIZARD.001] for the WPF wiring; the state machine
/// itself has no SRS item — it's the manual-override mechanism.
/// </summary>
public sealed class WelvalixCreateNameField
{
    /// <summary>The current text in the Name TextBox.</summary>
    public string Text { get; private set; } = "";

    /// <summary>True after the user has typed something — never re-derive.</summary>
    public bool UserEdited { get; private set; }

    /// <summary>
    /// Called by <c>TextChanged</c> when the CODE replaces the Name value
    /// (shape-default seed on Loaded / shape switch). Clears the manual-override
    /// flag because the programmatic edit isn't a user signal.
    /// </summary>
    public void SetProgrammatically(string text)
    {
        // A null text is stored as empty, so Text is never null and ResolveCreateName can trim it
        // without a check.
        Text = text ?? "";
        UserEdited = false;
    }

    /// <summary>
    /// Called by <c>TextChanged</c> when the USER edits the Name TextBox — also
    /// the call an ADD-pin's auto-suffixed candidate name goes through
    /// (ADR_AF_0021 §3: programmatic text, but deliberately NOT via
    /// <see cref="SetProgrammatically"/> — the auto-suffixed default is
    /// manual-override by design: the user sees "D3_1" and may keep it or type
    /// over it). Sets the manual-override flag so the field's value stays
    /// resolved every commit path (Apply, not only OK — ADR_AF_0020).
    /// </summary>
    public void SetByUser(string text)
    {
        Text = text ?? "";
        // Even empty or all-space text counts as user-edited. ResolveCreateName then trims it to
        // an empty string, which callers receive exactly as they would from an unedited field.
        UserEdited = true;
    }

    /// <summary>
    /// The dialog Name value to stamp at Create.
    /// <list type="bullet">
    /// <item><description>User-typed (<see cref="SetByUser"/> seen): returns
    /// the trimmed <see cref="Text"/>.</description></item>
    /// <item><description>Not user-typed (the field owes the behavior-preserving
    /// derived default — ADR_AF_0020 / ADR_AF_0021 §2): returns
    /// <see cref="string.Empty"/> so each caller derives the same default
    /// <c>WelvalixPlanComponent.ResolvedComponentName</c> does for an empty Name.</description></item>
    /// </list>
    /// The ONE resolution used by EVERY creation path — the ADD-component
    /// dialog Create, the Common reservation card, and the ADD-pin auto-suffix
    /// path — so a manual name is resolved identically everywhere (no caller
    /// can miss the wiring).
    /// </summary>
    public string ResolveCreateName() => this.UserEdited ? this.Text.Trim() : string.Empty;

    /// <summary>
    /// Reset to the pristine (never-typed) state — used on dialog Close so a
    /// reopened dialog doesn't carry stale manual-override state.
    /// </summary>
    public void Clear()
    {
        // Matches a freshly built instance: empty Text and UserEdited false, so ResolveCreateName
        // returns empty until the next SetByUser.
        Text = "";
        UserEdited = false;
    }
}
