/*
 * Presents three pill buttons that work as a single-choice switch for the time display format.
 * Each click sets SelectedFormat, whose setter stores the value and recolours every button so that
 * exactly one looks active. The setter then raises FormatChanged.
 */
using System;
using Avalonia.Controls;
using WELVALIX.App.Theming;
using WELVALIX.Core.Presentation;
using WELVALIX.Core.UI;

namespace WELVALIX.App.Controls;

public partial class TimeFormatSelector : UserControl
{
    private TimeDisplayFormat _selectedFormat;

    /// <summary>
    ///     Fired after the user selects a new format or SelectedFormat is set programmatically.
    /// </summary>
    public event EventHandler? FormatChanged;

    public TimeFormatSelector()
    {
        InitializeComponent();

        ElapsedBtn.Click += (s, e) => SelectedFormat = TimeDisplayFormat.Elapsed;
        LocalBtn.Click   += (s, e) => SelectedFormat = TimeDisplayFormat.Local;
        UtcBtn.Click     += (s, e) => SelectedFormat = TimeDisplayFormat.Utc;

        // The captions from the markup are rewritten through PillLabel.Pad before the buttons are
        // first shown.
        foreach (var b in new[] { ElapsedBtn, LocalBtn, UtcBtn })
            b.Content = PillLabel.Pad(b.Content?.ToString());

        // UpdateHighlight is called directly instead of assigning SelectedFormat, so highlighting
        // the default format value raises no FormatChanged during construction.
        UpdateHighlight();

        ToolTip.SetTip(ElapsedBtn, "Show elapsed time (MM:SS.mmm)");
        ToolTip.SetTip(LocalBtn, "Show local clock time (HH:MM:SS)");
        ToolTip.SetTip(UtcBtn, "Show UTC time (HH:MM:SS)");
    }

    /// <summary>The currently selected display format.</summary>
    public TimeDisplayFormat SelectedFormat
    {
        get => _selectedFormat;
        set
        {
            _selectedFormat = value;
            UpdateHighlight();
            // FormatChanged is raised on every assignment, even when the value is unchanged, so
            // clicking the button that is already active still notifies listeners.
            FormatChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void UpdateHighlight()
    {
        ApplyState(ElapsedBtn, _selectedFormat == TimeDisplayFormat.Elapsed);
        ApplyState(LocalBtn, _selectedFormat == TimeDisplayFormat.Local);
        ApplyState(UtcBtn, _selectedFormat == TimeDisplayFormat.Utc);
    }

    /// <summary>Applies the active/inactive pill colours and the "active" class to a button.</summary>
    private static void ApplyState(Button btn, bool active)
    {
        btn.Background = PillPalette.Brush(active ? "colourPillActive" : "colourPillInactive");
        btn.Foreground = PillPalette.Brush(active ? "colourPillTextActive" : "colourPillTextInactive");
        btn.BorderBrush = PillPalette.Brush(active ? "colourPillEdgingActive" : "colourPillEdgingInactive");

        // The Contains check keeps the active class from being added a second time when an active
        // button is refreshed again.
        if (active)
        {
            if (!btn.Classes.Contains("active"))
                btn.Classes.Add("active");
        }
        else
        {
            btn.Classes.Remove("active");
        }
    }
}
