/*
 * Builds one reusable modal dialog in several shapes. Each static helper creates a fresh window
 * and sets its title, message and button labels, plus which of the text field, second button,
 * cancel button and checkbox are visible. It then awaits RunAsync. The button handlers store a
 * code in _result and close the window, and RunAsync returns that code once ShowDialog finishes,
 * so each helper maps 1, 2 or 0 onto its own return type. Every helper needs the TopLevel to be a
 * Window to act as owner; otherwise it returns its cancel-like value without showing anything.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using WELVALIX.Instrument.TestPlan;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// A small modal for asking the operator a question: yes/no/cancel,
/// or a question with a single text field.
/// </summary>
public partial class WelvalixUutPromptWindow : Window
{
    /// <summary>
    /// Stays 0 unless a button handler sets it, so closing the window without pressing a button is
    /// read as cancel by every helper.
    /// </summary>
    private int _result; // 1 primary, 2 secondary, 0 cancel
    private bool _allowBlank; // set by dialogs whose text field may be left empty

    public WelvalixUutPromptWindow()
    {
        InitializeComponent();
        // Enter activates the primary button in every shape of the dialog.
        PrimaryBtn.IsDefault = true;
        // The helpers make InputPanel visible before showing the window, so this check at open
        // time sees their setting and puts the caret in the field only for text-entry dialogs.
        Opened += (_, _) => { if (InputPanel.IsVisible) InputBox.Focus(); };
        InputBox.TextChanged += (_, _) =>
        {
            // In text-entry dialogs that require text the primary button follows the field and is
            // enabled only while the field holds a non-whitespace character: "  " disables it and
            // " A" enables it. In other dialogs the button is left as the helper set it.
            if (InputPanel.IsVisible && !_allowBlank)
                PrimaryBtn.IsEnabled = !string.IsNullOrWhiteSpace(InputBox.Text);
        };
    }

    /// <summary>
    /// Each handler stores its code before Close so that RunAsync can read it after ShowDialog
    /// completes.
    /// </summary>
    private void OnPrimary(object? sender, RoutedEventArgs e) { _result = 1; Close(); }
    private void OnSecondary(object? sender, RoutedEventArgs e) { _result = 2; Close(); }
    private void OnCancel(object? sender, RoutedEventArgs e) { _result = 0; Close(); }

    private async Task<int> RunAsync(Window owner)
    {
        // ShowDialog completes only when the window closes, and by then a handler may have set
        // _result.
        await ShowDialog(owner);
        return _result;
    }

    /// <summary>OK-only message dialog.</summary>
    public static async Task ShowMessageAsync(TopLevel topLevel, string title, string message,
        string buttonLabel = "OK")
    {
        // With Cancel hidden, only the primary button or closing the window ends this dialog, and
        // both return nothing.
        if (topLevel is not Window owner) return;
        // The nested initializer sets Text on the MessageText control that InitializeComponent
        // already created in the constructor; it does not replace the control.
        var win = new WelvalixUutPromptWindow
        {
            Title = title,
            MessageText = { Text = message },
        };
        win.PrimaryBtn.Content = buttonLabel;
        win.CancelBtn.IsVisible = false;
        await win.RunAsync(owner);
    }

    /// <summary>
    /// Ask what to do with a plan→UUT diff summary: Update now /
    /// Ignore (work on the UUT as it is).
    /// Returns the decision plus the "don't ask me again" choice.
    /// </summary>
    public static async Task<WelvalixUutUpdateDecision> AskUpdateAsync(
        TopLevel topLevel, string serial, WelvalixUutDiffSummary summary)
    {
        // Without a Window owner the prompt is skipped and treated as Ignore with the opt-out
        // unchecked.
        if (topLevel is not Window owner)
            return new WelvalixUutUpdateDecision(WelvalixUutUpdateChoice.Ignore, false);
        var win = new WelvalixUutPromptWindow
        {
            Title = $"Update from plan: {serial}",
        };
        // Each summary line is indented by four spaces and the lines are joined with newlines:
        // lines "a" and "b" give "    a\n    b".
        var lines = string.Join("\n", summary.Lines().Select(l => "    " + l));
        win.MessageText.Text =
            "The master plan (*.ept) has changed since this board (*.uut) was last updated:\n\n" +
            $"{lines}\n\n" +
            "Click Update to apply these changes to this (*.uut) board now.  " +
            "Existing results are unaffected.";
        win.PrimaryBtn.Content = "Update";
        win.SecondaryBtn.Content = "Ignore";
        win.SecondaryBtn.IsVisible = true;
        win.CancelBtn.IsVisible = false;
        win.DontAskCheck.IsVisible = true;
        int r = await win.RunAsync(owner);
        // Any result other than 1, including closing the window, counts as Ignore.
        var choice = r == 1
            ? WelvalixUutUpdateChoice.Update
            : WelvalixUutUpdateChoice.Ignore;
        // The checkbox is read after the window has closed, and a null (indeterminate) state
        // counts as unchecked.
        return new WelvalixUutUpdateDecision(choice, win.DontAskCheck.IsChecked ?? false);
    }

    /// <summary>
    /// New Test step 1: the UUT serial number (required). Returns null on
    /// cancel.
    /// </summary>
    public static async Task<string?> AskSerialAsync(TopLevel topLevel, string planName)
    {
        if (topLevel is not Window owner) return null;
        var win = new WelvalixUutPromptWindow
        {
            Title = "New Test: UUT serial",
        };
        win.MessageText.Text = "Starting a new test against plan \"" + planName + "\".\n" +
            "Enter the serial number of the unit under test. Every result is recorded against this serial.";
        win.InputPanel.IsVisible = true;
        win.InputLabel.Text = "UUT serial number (required)";
        win.PrimaryBtn.Content = "Create UUT";
        // Starts disabled so the serial cannot be submitted empty; the TextChanged handler enables
        // it once non-whitespace text is typed.
        win.PrimaryBtn.IsEnabled = false;
        int r = await win.RunAsync(owner);
        // A result of 1 means the field held non-whitespace text, so the trimmed serial is
        // non-empty: " SN42 " becomes "SN42".
        return r == 1 ? win.InputBox.Text?.Trim() : null;
    }

    /// <summary>
    /// "+ New Plan": the board's name, stamped into every test file
    /// created from this plan (board_serial_date.uut). Blank is returned
    /// as an empty string. Returns null on cancel.
    /// </summary>
    public static async Task<string?> AskBoardNameAsync(TopLevel topLevel)
    {
        if (topLevel is not Window owner) return null;
        var win = new WelvalixUutPromptWindow
        {
            Title = "New Plan: board name",
        };
        win.MessageText.Text =
            "Name the board this plan tests. The name is stamped into every " +
            "test file made from this plan (board_serial_date.uut). Leave " +
            "blank to use \"unknown\".";
        win.InputPanel.IsVisible = true;
        win.InputLabel.Text = "Board name";
        win.PrimaryBtn.Content = "Continue";
        win._allowBlank = true;
        // The primary button is not disabled at the start here, so Continue can be pressed while
        // the field is still empty.
        int r = await win.RunAsync(owner);
        // Null text becomes an empty string, so a confirmed dialog never returns null; only Cancel
        // or closing the window does.
        return r == 1 ? win.InputBox.Text?.Trim() ?? "" : null;
    }

    /// <summary>
    /// Open Test on a serial that already has results: Continue (resume
    /// where it left off) or Retest — the unit was REPAIRED (prior results
    /// archived, every pin starts Untested).
    /// </summary>
    public static async Task<WelvalixUutOpenIntent> AskOpenIntentAsync(
        TopLevel topLevel, string serial)
    {
        if (topLevel is not Window owner) return WelvalixUutOpenIntent.Cancel;
        var win = new WelvalixUutPromptWindow
        {
            Title = $"Open Test: {serial}",
            MessageText =
            {
                Text = $"UUT {serial} already has results.\n\n" +
                       "• Continue: resume this UUT's test exactly where it left off.\n" +
                       "• Retest: this board has been REPAIRED: current results are " +
                       "archived into the pin history and every pin starts Untested for " +
                       "the fresh pass.",
            },
        };
        win.PrimaryBtn.Content = "Continue test";
        win.SecondaryBtn.Content = "Retest (repaired)";
        win.SecondaryBtn.IsVisible = true;
        int r = await win.RunAsync(owner);
        // Cancel and closing the window both leave 0, which maps to Cancel.
        return r == 1 ? WelvalixUutOpenIntent.Continue
            : r == 2 ? WelvalixUutOpenIntent.Retest
                : WelvalixUutOpenIntent.Cancel;
    }

    /// <summary>
    /// Golden amendment: a REQUIRED note on amending one pin of
    /// this UUT only. Returns the note, or null on cancel.
    /// </summary>
    public static async Task<string?> AskAmendNoteAsync(
        TopLevel topLevel, string pinLabel, string serial)
    {
        if (topLevel is not Window owner) return null;
        var win = new WelvalixUutPromptWindow
        {
            Title = $"Amend golden: {serial}",
        };
        win.MessageText.Text =
            $"Re-capture the golden for {pinLabel} INTO this UUT only.\n\n" +
            "The master plan is untouched. The pin is flagged 'amended' " +
            "(who/when/note), shown with a cyan ring, and the amendment is " +
            "recorded in the audit trail. After arming, the next probe " +
            "touch on this pin captures the new golden, then testing " +
            "resumes.";
        win.InputPanel.IsVisible = true;
        win.InputLabel.Text = "Why does this board's reference deviate? (required)";
        win.PrimaryBtn.Content = "Arm re-capture";
        // Disabled until a note is typed, so a confirmed amendment always carries a non-empty
        // note.
        win.PrimaryBtn.IsEnabled = false;
        int r = await win.RunAsync(owner);
        // The note is trimmed: "  new probe  " becomes "new probe".
        return r == 1 ? win.InputBox.Text?.Trim() : null;
    }

    /// <summary>Standard confirm/cancel message dialog.</summary>
    public static async Task<bool> AskConfirmAsync(
        TopLevel topLevel, string title, string message, string confirmLabel)
    {
        if (topLevel is not Window owner) return false;
        var win = new WelvalixUutPromptWindow
        {
            Title = title,
            MessageText = { Text = message },
        };
        win.PrimaryBtn.Content = confirmLabel;
        // Only the confirm button yields true; Cancel and closing the window yield false.
        return await win.RunAsync(owner) == 1;
    }

    /// <summary>
    /// New Test step 2: choose the master plan source — the one already
    /// open, or pick another .ept file.
    /// </summary>
    public static async Task<WelvalixUutPlanSource> AskPlanSourceAsync(
        TopLevel topLevel, string openPlanName)
    {
        if (topLevel is not Window owner) return WelvalixUutPlanSource.Cancel;
        var win = new WelvalixUutPromptWindow
        {
            Title = "New Test: Choose a plan to test against",
            MessageText = { Text = $"Test against the already open plan \"{openPlanName}\", or pick another existing plan file?" },
        };
        win.PrimaryBtn.Content = "Use open .ept plan";
        win.SecondaryBtn.Content = "Pick a different .ept plan file";
        win.SecondaryBtn.IsVisible = true;
        int r = await win.RunAsync(owner);
        // Results 1, 2 and 0 map to UseOpen, PickFile and Cancel.
        return r == 1 ? WelvalixUutPlanSource.UseOpen
            : r == 2 ? WelvalixUutPlanSource.PickFile
            : WelvalixUutPlanSource.Cancel;
    }
}
