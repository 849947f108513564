/*
 * Builds modal dialogs in code and turns each user decision into an awaitable result. Every dialog
 * method follows the same path: create a TaskCompletionSource, lay out a wrapped message and a
 * horizontal button row, and wrap them with NewDialog. Each button is wired to set one result and
 * close, and the window's Closing event supplies the cancel outcome. The dialog is then shown
 * modally over the owner and the source's task is returned. Buttons come from MakeButton, so all
 * dialogs share padding, style class and text colour.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace WELVALIX.App.Views;

/// <summary>
/// Custom modal dialogs. Each dialog is a fixed-width, non-resizable window
/// centred on its owner, with white message text on a dark panel and a
/// right-aligned row of buttons. Closing the window with X counts as Cancel.
/// </summary>
public static class WelvalixMessageBox
{
    /// <summary>
    /// Task result for the 3-button Save/Don't Save/Cancel dialog.
    /// </summary>
    public enum SaveChoice { Save, Discard, Cancel }

    /// <summary>
    /// Resolves true only when the OK button is clicked; Cancel and closing the window both resolve
    /// false.
    /// </summary>
    public static Task<bool> ShowOkCancelAsync(Window owner, string title, string message, string okLabel = "OK")
    {
        // The TaskCompletionSource decouples the answer from the window: the button handlers and
        // the Closing handler all try to set it, and only the first call takes effect.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
        var body = new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            TextWrapping = TextWrapping.Wrap
        };

        var okBtn     = MakeButton(okLabel, "#2A4A2A", "#3A6A3A");
        var cancelBtn = MakeButton("Cancel", "#222222", "#3A3A3A");

        var btnRow = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        // Children of a horizontal StackPanel render left to right in insertion order, so Cancel
        // sits on the left and OK is rightmost.
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(okBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20) };
        content.Children.Add(body);
        content.Children.Add(btnRow);

        var dialog = NewDialog(title, content);

        // The result is set before Close so that the Closing handler, which fires during Close,
        // finds the task already completed and cannot overwrite true with false.
        okBtn.Click     += (_, _) => { tcs.TrySetResult(true);  dialog.Close(); };
        cancelBtn.Click += (_, _) => { tcs.TrySetResult(false); dialog.Close(); };
        // TrySetResult is required here rather than SetResult: after a button click this second
        // completion attempt must be ignored, and SetResult would throw InvalidOperationException.
        dialog.Closing  += (_, _) => tcs.TrySetResult(false);

        // ShowDialog's own task is not awaited; the method returns at once, and the caller's await
        // completes when a handler sets the result.
        dialog.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>
    /// 3-button modal: Save Changes / Don't Save / Cancel.
    /// Save is rightmost (platform standard on Windows/macOS).
    /// </summary>
    public static Task<SaveChoice> ShowSaveDiscardCancelAsync(
        Window owner, string title, string message,
        string saveLabel = "Save Changes",
        string discardLabel = "Don't Save")
    {
        // Same completion scheme as ShowOkCancelAsync but with three outcomes; the first handler
        // to set the result wins.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<SaveChoice>();
        var body = new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            TextWrapping = TextWrapping.Wrap
        };

        var saveBtn    = MakeButton(saveLabel,    "#2A4A2A", "#3A6A3A");
        // Discard gets its own colour pair, distinct from the neutral grey of Cancel, so the three
        // outcomes look different.
        var discardBtn = MakeButton(discardLabel, "#2A3340", "#3A4660");
        var cancelBtn  = MakeButton("Cancel",     "#222222", "#3A3A3A");

        // Don't Save / Cancel / Save reading left-to-right: Save rightmost.
        var btnRow = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        btnRow.Children.Add(discardBtn);
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(saveBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20) };
        content.Children.Add(body);
        content.Children.Add(btnRow);

        var dialog = NewDialog(title, content);

        // Each handler completes the task first and then closes, so the Closing handler decides
        // the outcome only when the window is closed without a button.
        saveBtn.Click    += (_, _) => { tcs.TrySetResult(SaveChoice.Save);    dialog.Close(); };
        discardBtn.Click += (_, _) => { tcs.TrySetResult(SaveChoice.Discard); dialog.Close(); };
        cancelBtn.Click  += (_, _) => { tcs.TrySetResult(SaveChoice.Cancel);  dialog.Close(); };

        // X-close → treat as Cancel.
        dialog.Closing += (_, _) => tcs.TrySetResult(SaveChoice.Cancel);

        dialog.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>
    /// Result for the Yes / No / Don't ask again / Cancel dialog.
    /// </summary>
    public enum YesNoDontAskChoice { Yes, No, DontAsk, Cancel }

    /// <summary>
    /// 4-button modal: Yes / No / Don't ask again / Cancel.
    /// </summary>
    public static Task<YesNoDontAskChoice> ShowYesNoDontAskCancelAsync(
        Window owner, string title, string message,
        string yesLabel = "Yes",
        string noLabel = "No",
        string dontAskLabel = "Don't ask again",
        string cancelLabel = "Cancel")
    {
        var tcs = new System.Threading.Tasks.TaskCompletionSource<YesNoDontAskChoice>();
        var body = new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            TextWrapping = TextWrapping.Wrap
        };

        // Yes gets the green affirmative face.
        var yesBtn     = MakeButton(yesLabel,   "#2A4A2A", "#3A6A3A");
        // No and Cancel share the same neutral colour pair; only their label and position tell
        // them apart.
        var noBtn      = MakeButton(noLabel,    "#222222", "#3A3A3A");
        var dontAskBtn = MakeButton(dontAskLabel, "#2A3340", "#3A4660");
        var cancelBtn  = MakeButton(cancelLabel, "#222222", "#3A3A3A");

        var btnRow = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        // Insertion order gives Don't ask again, Cancel, No, Yes from left to right, so Yes is
        // rightmost like the affirmative button in the other dialogs.
        btnRow.Children.Add(dontAskBtn);
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(noBtn);
        btnRow.Children.Add(yesBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20) };
        content.Children.Add(body);
        content.Children.Add(btnRow);

        var dialog = NewDialog(title, content);

        // Four distinct outcomes are returned; nothing here records a Don't-ask choice, and the
        // caller receives only the enum value.
        yesBtn.Click     += (_, _) => { tcs.TrySetResult(YesNoDontAskChoice.Yes);     dialog.Close(); };
        noBtn.Click      += (_, _) => { tcs.TrySetResult(YesNoDontAskChoice.No);      dialog.Close(); };
        dontAskBtn.Click += (_, _) => { tcs.TrySetResult(YesNoDontAskChoice.DontAsk); dialog.Close(); };
        cancelBtn.Click  += (_, _) => { tcs.TrySetResult(YesNoDontAskChoice.Cancel);  dialog.Close(); };
        // X-close → treat as Cancel.
        dialog.Closing   += (_, _) => tcs.TrySetResult(YesNoDontAskChoice.Cancel);

        dialog.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>
    /// Information popup: one OK button, nothing else. Used where a result is
    /// known but the user has no decision to make.
    /// </summary>
    public static Task ShowInfoAsync(Window owner, string title, string message)
    {
        // The non-generic TaskCompletionSource carries completion only, since there is no choice
        // to report.
        var tcs = new System.Threading.Tasks.TaskCompletionSource();
        var body = new TextBlock
        {
            Text = message,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            TextWrapping = TextWrapping.Wrap
        };

        var okBtn = MakeButton("OK", "#2A4A2A", "#3A6A3A");

        // No Spacing is set because the row holds a single button.
        var btnRow = new StackPanel {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        btnRow.Children.Add(okBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20) };
        content.Children.Add(body);
        content.Children.Add(btnRow);

        var dialog = NewDialog(title, content);

        okBtn.Click      += (_, _) => { tcs.TrySetResult(); dialog.Close(); };
        // Closing with X completes the task just as OK does, so callers awaiting it resume on
        // either path.
        dialog.Closing   += (_, _) => tcs.TrySetResult();

        dialog.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>
    /// Text-input popup: an editable text box with OK / Skip / Cancel.
    /// Returns (confirmed, text); confirmed=false on Cancel, Escape or X-close,
    /// (true, "") on Skip (blank value), (true, text) on OK or Enter.
    /// </summary>
    public static Task<(bool Confirmed, string Text)> ShowTextInputAsync(
        Window owner, string title, string prompt,
        string defaultValue = "", string okLabel = "OK", string skipLabel = "Skip")
    {
        // The tuple pairs a confirmation flag with text. For example, with defaultValue "abc" and
        // no edits, Enter or OK yields (true, "abc"), Skip yields (true, ""), and Cancel, Escape
        // or X yields (false, ""). A caller cannot tell Skip from OK on a cleared box, since both
        // produce (true, "").
        var tcs = new System.Threading.Tasks.TaskCompletionSource<(bool, string)>();

        var body = new TextBlock
        {
            Text = prompt,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 10)
        };

        // The box starts with defaultValue; the Opened handler below selects all of it so that the
        // first keystroke replaces it.
        var input = new TextBox
        {
            Text = defaultValue,
            FontSize = 14,
            Padding = new Avalonia.Thickness(8, 6),
            Background  = new SolidColorBrush(Color.Parse("#0C0C0C"), 1.0),
            Foreground  = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            CaretBrush  = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0),
            BorderBrush = new SolidColorBrush(Color.Parse("#3A3A3A"), 1.0),
            BorderThickness = new Avalonia.Thickness(1),
        };

        var okBtn     = MakeButton(okLabel,   "#2A4A2A", "#3A6A3A");
        var skipBtn   = MakeButton(skipLabel, "#2A2A4A", "#3A3A6A");
        var cancelBtn = MakeButton("Cancel",  "#222222", "#3A3A3A");

        var btnRow = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Avalonia.Thickness(0, 16, 0, 0)
        };
        btnRow.Children.Add(cancelBtn);
        btnRow.Children.Add(skipBtn);
        btnRow.Children.Add(okBtn);

        var content = new StackPanel { Margin = new Avalonia.Thickness(20) };
        content.Children.Add(body);
        content.Children.Add(input);
        content.Children.Add(btnRow);

        var dialog = NewDialog(title, content);

        // TextBox.Text can be null, so it is coalesced to an empty string; the text in the tuple
        // is therefore never null.
        okBtn.Click     += (_, _) => { tcs.TrySetResult((true,  input.Text ?? "")); dialog.Close(); };
        skipBtn.Click   += (_, _) => { tcs.TrySetResult((true,  ""));                dialog.Close(); };
        cancelBtn.Click += (_, _) => { tcs.TrySetResult((false, ""));                dialog.Close(); };
        dialog.Closing  += (_, _) => tcs.TrySetResult((false, ""));

        // Enter confirms, Escape cancels.
        input.KeyDown += (_, e) => {
            // Enter completes with the current text exactly as OK does; the early return skips the
            // Escape check once the key has been handled.
            if (e.Key == Key.Enter)  { tcs.TrySetResult((true,  input.Text ?? "")); dialog.Close(); return; }
            if (e.Key == Key.Escape) { tcs.TrySetResult((false, "")); dialog.Close(); }
        };

        // Focusing on Opened lets the user type or press Enter at once, without clicking into the
        // box.
        dialog.Opened += (_, _) => { input.Focus(); input.SelectAll(); };
        dialog.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>
    /// Centralised button factory for all popup dialogs in the app.
    /// One place to change button padding, classes, or text colour
    /// instead of chasing through every dialog.
    /// </summary>
    private static Button MakeButton(string content, string bgHex, string borderHex)
    {
        var b = new Button { Content = content, Padding = new Avalonia.Thickness(14, 6) };
        // The toolbar class lets app-wide styles target these buttons; the properties set directly
        // below are local values, which take precedence over style setters.
        b.Classes.Add("toolbar");
        b.Background = new SolidColorBrush(Color.Parse(bgHex), 1.0);
        b.Foreground = new SolidColorBrush(Color.Parse("#FFFFFF"), 1.0);
        // The second colour parameter is used only for the border, and the text is always white.
        b.BorderBrush = new SolidColorBrush(Color.Parse(borderHex), 1.0);
        b.BorderThickness = new Avalonia.Thickness(1);
        return b;
    }

    /// <summary>
    /// The dialog window: 460 wide, sized to its content's height, dark
    /// background, not resizable, hidden from the taskbar and centred on
    /// its owner.
    /// </summary>
    private static Window NewDialog(string title, Control content) =>
        new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            Background = new SolidColorBrush(Color.Parse("#1A1A1A"), 1.0),
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
}
