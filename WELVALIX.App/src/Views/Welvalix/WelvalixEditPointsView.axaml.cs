/*
 * Holds the selected component's UID and the move-pin state, and turns clicks and combo picks into
 * events (rename, delete, move-pin toggle, sort, domain choice) for a host to act on; the view
 * never changes the plan itself. The host calls SetSelectedComponent to load the edit boxes and
 * enable the buttons, and SetDomainOptions to fill the domain row. Rename, delete and domain
 * actions are dropped while no component is selected. Domains appear as buttons below ten entries,
 * or otherwise as a combo whose row indices map back to UIDs through a parallel list.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using WELVALIX.Instrument.TestPlan;
using WELVALIX.App.Theming;

namespace WELVALIX.App.Views.Welvalix;

/// <summary>
/// EditPoints: a small editor for the board structure - rename a component (and
/// its notes), delete one, move it to another COMMON domain, re-sort the test
/// sequence, or toggle move-pin mode (the chart handles the actual dragging).
/// Raises events for the parent window to handle.
/// </summary>
public partial class WelvalixEditPointsView : UserControl
{
    /// <summary>
    /// Null when nothing is selected; rename, delete and both domain handlers check it at click
    /// time, so none of them fire without a target.
    /// </summary>
    private string? _selectedComponentUid;
    /// <summary>
    /// Flipped on every toggle; it decides whether the flash timer runs and is the value
    /// MovePinToggled reports.
    /// </summary>
    private bool _movePinActive;

    // Move Pin toggle: off by default; toggling on switches the chart into drag
    // mode and the button starts flashing so it's obvious you're inside the mode.
    // Toggling off restores the inactive colour.
    private DispatcherTimer? _movePinFlashTimer;
    /// <summary>
    /// The colour the last tick painted: true for active, false for inactive. Each 250 ms tick
    /// flips it.
    /// </summary>
    private bool _movePinFlashState;

    public event Action<string, string, string>? RenameRequested;
    public event Action<bool>? MovePinToggled;
    public event Action<string>? DeleteRequested;
    public event Action<WelvalixSequenceSortChoice>? SortRequested;
    /// <summary>Raised with the chosen COMMON domain UID; the host performs the move.</summary>
    public event Action<string>? DomainChosen;
    /// <summary>
    /// Set while SetDomainOptions replaces the combo's items and selection, so the SelectionChanged
    /// that this causes is not reported as a user move.
    /// </summary>
    private bool _suppressDomainEvent;
    // The as-loaded COMMON domains, in the same order as the combo items, so
    // a selection index maps back to the domain UID.
    private readonly List<string> _domainUids = new();
    /// <summary>
    /// Nine domains give a row of buttons; ten or more switch to the combo.
    /// </summary>
    private const int DomainDropdownThreshold = 10;

    public WelvalixEditPointsView()
    {
        InitializeComponent();

        // The edit boxes default to black from Fluent, so they are restyled
        // white and sized down to match the rest of the panel.
        foreach (var box in new[] { NameBox, NotesBox })
        {
            box.MinHeight = 20;
            box.FontSize = 10;
            box.Foreground = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Colors.White);
        }

        // Fill the sort-direction combo once and restyle it like the edit boxes.
        foreach (var choice in WelvalixSequenceSortChoices.All)
        {
            SortDirCombo.Items.Add(new Avalonia.Controls.ComboBoxItem
            {
                Content = choice.Label,
                Tag = choice,
            });
        }
        SortDirCombo.SelectedIndex = WelvalixSequenceSortChoices.DefaultIndex;
        SortDirCombo.Foreground = new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Colors.White);
        SortDirCombo.MinHeight = 20;
        SortDirCombo.FontSize = 10;

        NameBox.TextChanged += (_, _) => UpdateButtonsEnabled();
        // Both Update buttons go through RaiseRename, which always sends the name and the notes
        // together, so Update on the notes also resends whatever the name box holds.
        UpdateNameBtn.Click += (_, _) => RaiseRename();
        UpdateNotesBtn.Click += (_, _) => RaiseRename();
        DeleteBtn.Click += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_selectedComponentUid))
                DeleteRequested?.Invoke(_selectedComponentUid);
        };
        MovePinBtn.Click += (_, _) => ToggleMovePinMode();
        SortBtn.Click += (_, _) =>
        {
            // Only items built in the fill loop carry an WelvalixSequenceSortChoice tag; with no
            // selection, or any other item, nothing is raised.
            if (SortDirCombo.SelectedItem is Avalonia.Controls.ComboBoxItem item
                && item.Tag is WelvalixSequenceSortChoice choice)
            {
                SortRequested?.Invoke(choice);
            }
        };

        // Domain combo (many COMMON domains) - same colour treatment, fired by
        // user action only so the programmatic SetDomainOptions selection doesn't
        // announce a move.
        DomainCombo.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White);
        DomainCombo.MinHeight = 20;
        DomainCombo.FontSize = 10;
        DomainCombo.SelectionChanged += (_, _) =>
        {
            if (_suppressDomainEvent) return;
            // SelectedIndex is -1 when the combo is cleared, and the index must be in range for
            // _domainUids, which is filled in the same order as the labels.
            var i = DomainCombo.SelectedIndex;
            if (!string.IsNullOrEmpty(_selectedComponentUid) && i >= 0 && i < _domainUids.Count)
                DomainChosen?.Invoke(_domainUids[i]);
        };
    }

    /// <summary>
    /// Populate the domain selector for the selected component: a button per
    /// COMMON domain (pill-style, with the current one marked via the .active
    /// class), or a combo when there are many. Hidden when there are no domains.
    /// Clicking a button raises DomainChosen.
    /// </summary>
    public void SetDomainOptions(IReadOnlyList<(string Uid, string Label)> domains,
        string? currentUid)
    {
        DomainRow.IsVisible = domains.Count > 0;
        // Cleared on every call so that buttons from an earlier component don't pile up; this also
        // happens before the empty-list early return.
        DomainButtons.Children.Clear();
        if (domains.Count == 0)
        {
            DomainCombo.IsVisible = false;
            return;
        }

        bool useButtons = domains.Count < DomainDropdownThreshold;
        DomainButtons.IsVisible = useButtons;
        DomainCombo.IsVisible = !useButtons;

        if (useButtons)
        {
            foreach (var (uid, label) in domains)
            {
                bool isCurrent = string.Equals(uid, currentUid, StringComparison.Ordinal);
                var b = new Button
                {
                    // Pad so the centred label has equal air around it.
                    Content = Core.UI.PillLabel.Pad(label),
                    Tag = uid,
                    Height = 20,
                    FontSize = 10,
                    Padding = new Thickness(6, 0),
                    Margin = new Thickness(0, 0, 4, 4),
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                };
                b.Classes.Add("domainbtn");
                // The active class only marks the current domain; clicking it still raises
                // DomainChosen with the current UID.
                if (isCurrent) b.Classes.Add("active");
                ToolTip.SetTip(b, "Move the selected component to " + label + ".");
                string captured = uid;
                b.Click += (_, _) =>
                {
                    // The selection is read at click time, not when the button is built, so
                    // clearing the selection later makes these buttons inert.
                    if (!string.IsNullOrEmpty(_selectedComponentUid))
                        DomainChosen?.Invoke(captured);
                };
                DomainButtons.Children.Add(b);
            }
            return;
        }

        _suppressDomainEvent = true;
        // The UID list is rebuilt in step with the labels, so the combo's index i maps to
        // _domainUids[i].
        _domainUids.Clear();
        var labels = new List<string>();
        int current = -1;
        for (int i = 0; i < domains.Count; i++)
        {
            _domainUids.Add(domains[i].Uid);
            labels.Add(domains[i].Label);
            if (string.Equals(domains[i].Uid, currentUid, StringComparison.Ordinal)) current = i;
        }
        DomainCombo.ItemsSource = labels;
        // When currentUid is not among the domains, the first entry is shown. For example, with 12
        // domains and no match, index 0 is selected and no move is raised.
        DomainCombo.SelectedIndex = current >= 0 ? current : (labels.Count > 0 ? 0 : -1);
        _suppressDomainEvent = false;
    }

    private void RaiseRename()
    {
        if (string.IsNullOrEmpty(_selectedComponentUid)) return;
        // Null text becomes empty and whitespace is trimmed; an empty name is still passed on, and
        // the host decides what to do with it.
        var name = (NameBox.Text ?? "").Trim();
        var notes = (NotesBox.Text ?? "").Trim();
        RenameRequested?.Invoke(_selectedComponentUid, name, notes);
    }

    public void SetSelectedComponent(WelvalixPlanComponent? component)
    {
        // A null component clears the UID and disables the buttons, but the name and notes boxes
        // keep their previous text.
        _selectedComponentUid = component?.Uid;
        if (component != null)
        {
            NameBox.Text = component.Name;
            // Only the first note is loaded; RaiseRename sends the box back as one notes string.
            NotesBox.Text = component.Notes.Count > 0 ? component.Notes[0].Text : "";
            SelectedText.Text = "Editing: " + component.Name;
        }
        else
        {
            SelectedText.Text = "No component selected";
        }
        UpdateButtonsEnabled();
    }

    private void UpdateButtonsEnabled()
    {
        // Only Update and Delete follow the selection; Move Pin and Re-sort stay usable without
        // one.
        bool hasSelection = !string.IsNullOrEmpty(_selectedComponentUid);
        UpdateNameBtn.IsEnabled = hasSelection;
        UpdateNotesBtn.IsEnabled = hasSelection;
        DeleteBtn.IsEnabled = hasSelection;
    }

    private void ToggleMovePinMode()
    {
        _movePinActive = !_movePinActive;
        if (_movePinActive)
        {
            // Start flashing - that's what tells you you're in move-pin mode.
            _movePinFlashTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _movePinFlashTimer.Tick += (_, _) =>
            {
                _movePinFlashState = !_movePinFlashState;
                MovePinBtn.Background = PillPalette.Brush(
                    _movePinFlashState ? "colourPillActive" : "colourPillInactive");
            };
            _movePinFlashTimer.Start();
            // The button is painted active at once with the state set to true, so the first tick
            // at 250 ms paints it inactive and the flashing starts from there.
            _movePinFlashState = true;
            MovePinBtn.Background = PillPalette.Brush("colourPillActive");
        }
        else
        {
            _movePinFlashTimer?.Stop();
            _movePinFlashTimer = null;
            _movePinFlashState = false;
            MovePinBtn.Background = PillPalette.Brush("colourPillInactive");
        }
        // Raised for both directions with the new state, after the button colour has been updated.
        MovePinToggled?.Invoke(_movePinActive);
    }

}
